/*
 * Attaches an existing storage unit, looked up by code, to the posted business item and returns
 * the item as JSON. The SU must exist, match any warehouse the request names, and hold no
 * catch-weight items. Pack transactions trim the SU's items, and issues against a base document
 * get delivery validation. The SU is then added to the item and prepared for display. An unknown
 * code returns the item unchanged, apart from a possibly added empty child.
 */
namespace CylaLia.WebAPI.Controllers.SU
{
    using CylaLia.WebAPI.Model.TimeActionFilter;
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Formatting;
    using System.Web.Http;
    using CylaLia.WebAPI.LicensePlates;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.Base.SU;
    using CylaLia.Base;
    using System.Linq;
    using CylaLia.WebAPI.Tools;
    using CylaLia.Base.Extensions.Http;   
    using CylaLia.Base.Extensions;
    using CylaLia.Tools.Documents;
    using CylaLia.WebAPI.Tools.Extensions;

    [TimeActionFilter]
    public partial class AddExistingSUController : BaseController
    {
        [HttpPut]
        [Route("api/su/selectExistingSU")]
        public HttpResponseMessage SelectExistingSU(BusinessItem value, string code = "")
        {

            HttpResponseMessage response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);

            // Guarantees the returned item has at least one child. Items arriving with children
            // keep them untouched.
            if (value.Childs.Count == 0)
                value.Childs.Add(new SubBusinessItem());

            if (LicensePlateManager.SUExists(this.Connection, code))
            {
                SUManager sUManager = new SUManager(this.Connection);

                LicensePlate licensePlate = sUManager.GetSU(code);

                // The check runs only when the request names a warehouse. The comparison ignores
                // case, so "wh01" matches "WH01".
                if (!String.IsNullOrEmpty((string)value["WhsCode"]) &&
                  !((string)value["WhsCode"]).Equals((string)((BusinessItem)licensePlate)["WhsCode"], StringComparison.InvariantCultureIgnoreCase))
                {
                    HttpResponseMessage errResp = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                    errResp.Content = new StringContent(Translator.Translate("Selected storage unit warehouse do not match selected warehouse: ") + value["WhsCode"]);
                    return errResp;
                }

                // Fails by throwing, not by an error response like the warehouse check above.
                this.ValidateCatchWeight(licensePlate);

                TransactionWMS tis = (TransactionWMS)value["TransactionWMS"];
                // For packing, only the items listed in ContainsItems are kept, and the
                // SuListForSingleItem flag is copied from the request onto the SU.
                if (tis == TransactionWMS.Pack)
                {
                    string contains = value.GetValue<string>("ContainsItems");
                    SUPickAndPackTools.RemoveUnnecessaryItemsFromSU(licensePlate, contains);
                    ((BusinessItem)licensePlate)["SuListForSingleItem"] = value.GetValue<bool>("SuListForSingleItem");
                }

                // Runs only for issue transactions with a base document entry above zero. The rule
                // is read from the DeliverySUValidationRule configuration key.
                if (value.GetValue<int>("BaseDocEntry") > 0 && tis == TransactionWMS.Issue)
                {
                    SUTools tools = new SUTools();
                    tools.Connection = this.Connection;
                    DeliverySUValidation validation = this.CustomConfiguration.ReadEnumValue<DeliverySUValidation>("DeliverySUValidationRule");
                    tools.ValidateSuForDelivery(licensePlate, value, validation);
                }

                value.LicensePlates.Add(licensePlate);
                PrepareSUContentForDisplay(value, licensePlate);
            }

            response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());

            return response;
        }

        private void ValidateCatchWeight(LicensePlate su)
        {
            List<LicensePlate> countedSUs = null;
            Connection.WMSConnection conn = Request.GetWMSConnection();
            // Wraps the single SU in a temporary item so the shared iteration helper can walk it.
            BusinessItem bi = new BusinessItem();
            bi.LicensePlates.Add(su);
            DocumentsTools.IterateActionOverItemsLicencePlates(bi, countedSUs, (LicensePlate stu) =>
            {
                // Reads the first child of each visited SU, so an SU without children fails here.
                // Rows are kept when their ItemType equals "IT", ignoring case.
                List<CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer> its = ((BusinessItem)stu).Childs[0].Properties.Where(lpl => lpl.Properties.GetValue<string>("ItemType").EqualsICIC("IT")).ToList();
                bool check = its.Any(k => conn.IsCatchWeightItem(k.GetValue<string>("ItemCode")));
                if (check)
                    throw new Exception("SU with Catch Weight item is not supported.");
                return false;
            });
        }
    }
}
