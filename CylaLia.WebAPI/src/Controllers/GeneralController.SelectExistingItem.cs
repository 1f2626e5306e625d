/*
 * Handles a PUT that carries two business items: a local document at index 0 and an external item
 * at index 1. It checks stock for the external item, then folds its quantity into the local
 * document line with the same WMSLineNum. The external item's Type selects the quantity rule: N
 * replaces the line quantity, B adjusts it by the change since the previous quantity, and S adds
 * one unit. It records a sub-line with the quantity and DistNumber, updates the open and display
 * quantities, runs checkpoint validation, and returns the local item as JSON.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using CylaLia.WebAPI.Tools;
using CylaLia.Base.Extensions;
using CylaLia.Base;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Web.Http;
using IOPath = System.IO;
using HttpContext = System.Web.HttpContext;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.Base.Tools;
using CylaLia.Tools;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.Tools.Documents;
using CylaLia.Base.CheckPointValidation;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GeneralController : BaseController
    {
        [HttpPut]
        [Route("api/general/selectExistingItem")]
        public HttpResponseMessage selectExistingItem([FromBody]BusinessItemPlaceholder items)
        {
            // The request must contain at least two business items, because both indexes are read
            // without a length check.
            BusinessItem localBusinessItem = items.BusinessItems[0];
            BusinessItem externalBusinessItem = items.BusinessItems[1];
            TransactionWMS trans = BusinessItemTools.GetTransactionWMS(localBusinessItem);
            string type = externalBusinessItem.Header["Type"];
            double qty = externalBusinessItem.Header["Quantity"];
            double qtySelected = 0;
            string distNumber = externalBusinessItem.Header["DistNumber"].ToString();
            string itemCode = externalBusinessItem["ItemCode"].ToString();
            if (type.Equals("B", StringComparison.InvariantCultureIgnoreCase))
            {
                // For batches, the quantity of this item and DistNumber already selected in the
                // local document is passed to the stock check.
                qtySelected = localBusinessItem.GetSelectedBatchQty(itemCode, distNumber);
            }
            // A result of 1 returns an error response, and 2 returns the local item unchanged with
            // OK. Any other value continues to the line update.
            int availableQty = BusinessItemTools.CheckAvailableQty(trans, Connection, externalBusinessItem, qtySelected);
            if (availableQty == 1)
                return ResponseTools.GetErrorResponse("Not enough stock quantity");
            if (availableQty == 2)
            {
                var response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new ObjectContent<BusinessItem>(localBusinessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                return response;
            }
            localBusinessItem.Header["ItemCode"] = "";
            // Only the first child collection is searched. If no line matches, nothing below
            // changes, and the cleared ItemCode is still returned with OK.
            var child = localBusinessItem.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == externalBusinessItem.Header["WMSLineNum"]);
            if (child != null)
            {
                double lineQty = child.Properties["Quantity"];
                double qtyDiff = 0;
                double previousQty = externalBusinessItem.Header["PreviousQuantity"];
                var subDistNumber = "";

                SubBusinessItemContainer sub = new SubBusinessItemContainer();
                if (externalBusinessItem.Header["Type"].ToString().Equals("N", StringComparison.InvariantCultureIgnoreCase))
                {
                    qty = externalBusinessItem.Header["Quantity"];
                    qtyDiff = qty - previousQty;
                    lineQty = qty;
                }
                else if (externalBusinessItem.Header["Type"].ToString().Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    qty = externalBusinessItem.Header["Quantity"];
                    qtyDiff = qty - previousQty;
                    lineQty = lineQty + qtyDiff;
                    subDistNumber = (string)externalBusinessItem.Header["DistNumber"];
                }
                else if (externalBusinessItem.Header["Type"].ToString().Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    lineQty = lineQty + 1;
                    subDistNumber = (string)externalBusinessItem.Header["DistNumber"];
                    qty = 1;
                    qtyDiff = 1;
                }
                sub["Quantity"] = qty;
                sub["DistNumber"] = subDistNumber;
                sub["AbsEntry"] = 0;
                child.SubLines.Add(sub);
                child.Properties["Quantity"] = lineQty;
                // Open quantity drops by the diff and is clamped at zero. It is also forced to
                // zero when nothing was ordered. For example, an open quantity of 1 with a diff of
                // 2 becomes 0.
                child.Properties["OpenQuantity"] -= qtyDiff;
                if (child.Properties["OpenQuantity"] < 0 || child.Properties["Ordered"] == 0)
                    child.Properties["OpenQuantity"] = 0;
                // Produces a picked/ordered string such as 12/20, using the configured quantity
                // number format.
                child.Properties["DisplayQty"] = string.Format("{0}/{1}",
                        lineQty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo),
                        child.Properties["Ordered"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                child.Properties["WhsCode"] = externalBusinessItem.Header["WhsCode"];
                child["ItemType"] = "IT";
                // Validation uses the transaction stored on the local item, not the `trans` value
                // obtained at the start, and derives the checkpoint kind from the Type.
                CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)localBusinessItem["TransactionWMS"], CheckPointValidationManager.Manager.GetCheckPointPickedType(type), localBusinessItem, externalBusinessItem, child, child.UserFields);
            }
            var response1 = new HttpResponseMessage(HttpStatusCode.OK);
            response1.Content = new ObjectContent<BusinessItem>(localBusinessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response1;
        }
    }
}
