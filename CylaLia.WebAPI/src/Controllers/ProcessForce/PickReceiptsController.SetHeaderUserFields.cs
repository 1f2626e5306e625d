/*
 * Builds one pick-receipt line entry from a source item and appends it to the lines collection.
 * The item's properties are read, wrapped in a new container, and extended with base-line user
 * fields, a first location property and configured extra fields; a quantity helper then sets the
 * quantity from the header and those properties.
 */
using CylaLia.Base.Managers;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Description;
using CylaLia.WebAPI.Model;
using static CylaLia.Base.UDF.UDFConfigReader;
using CylaLia.Base.Tools;
using CylaLia.Base.UDF;
using CylaLia.WebAPI.Model.TimeActionFilter;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    [TimeActionFilter]
    public partial class PickReceiptsController : Base.BaseController
    {
        private void SetHeaderUserFields(SimpleBusinessItem item, SubBusinessItem lines, BusinessItem header, BinEnabledCached binEnabledCached)
        {
            BusinessProperties properties = CylaLia.WebAPI.Tools.ControllerTools.PFPickReceipt.Manager.GetBusinessPropertiesFromItem(item, conn);
            // The container has to be added before the next steps, because each of them reaches it
            // through Last().
            lines.Properties.Add(new SubBusinessItemContainer { Properties = properties });
            lines.Properties.Last().UserFields.AddRange(UDFLoading.Manager.GetUDFBaseDocLine(conn, ConfigTransactionType.PickReceiptLine, item.Header["DocEntry"], item.Header["LineNum"]).Header);
            // Whether bins are enabled is looked up for the item's WhsCode through the cache
            // passed in.
            BusinessItemTools.AddFirstLocationProperty(TransactionWMS.PickReceiptLine, lines.Properties.Last(), conn, item.Header["ItemCode"], item.Header["WhsCode"], binEnabledCached.BinEnabled(conn, item.Header["WhsCode"]));
            ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.PickReceiptLine, header, lines.Properties.Last(), conn);
            // The helper is keyed by WMSLineNum, not by the LineNum used for the user-field
            // lookup.
            var qtyHelper = new HelperQty(header, properties, conn, item.Header["ItemCode"], item.Header["WMSLineNum"]);
            qtyHelper.SetQuantityProperty();
        }

    }
}
