using System.Linq;
using System.Net;
using System.Net.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.Tools.CustomConfig;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Services.SU;

namespace CylaLia.WebAPI.Controllers
{
    public class DeliveriesController : BaseController
    {
        /// Adds the first storage unit of the transaction to the delivery (replacing the same unit taken before), or removes it when the
        /// transaction is a delete; an add with nothing selected is refused. Answers the updated delivery.
        internal static HttpResponseMessage HandleAdOrRemoveExistingSU(ISUTransaction transaction, WMSConnection conn, Translator translator, ICustomConfigReaderDB customConfigReader)
        {
            var parent = transaction.ParentTransactionBI;
            var suToAdd = transaction.LicensePlates.FirstOrDefault();
            if (suToAdd == null) return ResponseTools.GetErrorResponse(translator.Translate("Must select at least one item"));
            var existing = parent.LicensePlates.FirstOrDefault(x => x.GetValue<string>("SUCode").EqualsICIC(suToAdd.GetValue<string>("SUCode")));
            if (!transaction.IsDelete)
            {
                double selectedQty = suToAdd.Childs.SelectMany(c => c.Properties).Sum(line => line.GetValue<double>("SelectedQty"));
                if (selectedQty == 0)
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(translator.Translate("Must select at least one item")) };
                if (existing != null) parent.LicensePlates[parent.LicensePlates.IndexOf(existing)] = suToAdd;
                else parent.LicensePlates.Add(suToAdd);
            }
            else if (existing != null)
            {
                parent.LicensePlates.Remove(existing);
            }
            return ResponseTools.GetResponse(parent);
        }
    }
}
