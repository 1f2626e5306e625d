/*
 * Handles a PUT that changes the picked quantity on one sub-line of a production order issue. The
 * first business item is the whole picking document and the second names the edited line, sub-line
 * and new quantity. The method finds the matching line, sub-line and bin allocation, then rewrites
 * or removes them. It adjusts the line total by the difference, runs checkpoint validation and
 * returns the updated document, re-sorted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Newtonsoft.Json;
using CylaLia.Base;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Net.Http;
using System.Net;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.Base.Extensions;
using CylaLia.Tools.Documents;
using CylaLia.Base.CheckPointValidation;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SAPProductionOrderController : BaseController
    {
        [HttpPut(), Route("api/productionorders/editLineQty", Name = "editLineQty")]
        public HttpResponseMessage EditLineQty(BusinessItemPlaceholder value)
        {
            var connection = this.Connection;
            var source = value.BusinessItems[0];
            var dest = value.BusinessItems[1];
            string itemCode = dest["ItemCode"];
            // The item's manage type decides below whether storage-unit quantities are netted out
            // and whether more than 1 is refused.
            string manageType = Tools.Extensions.ItemsExtensions.GetManageType(connection, itemCode);

            // The line is matched by WMSLineNum, and the sub-line and bin allocation by LineId
            // against the header's SubLineNum.
            var sourceProdLine = source.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == dest["WMSLineNum"]);
            var sourceBatch = source.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == dest["WMSLineNum"]).SubLines.FirstOrDefault(prp => prp["LineId"] == dest.Header["SubLineNum"]);
            var destBatch = source.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == dest["WMSLineNum"]).BinAllocations.FirstOrDefault(prp => prp["LineId"] == dest.Header["SubLineNum"]);
            var quantity = dest["Quantity"];
            // This is the amount taken off the sub-line: 5 held with a new quantity of 3 gives 2,
            // and a negative value means the quantity grew.
            var availableToAdd = (sourceBatch["Quantity"] - quantity);
            HelperQty helperQty;
            if (manageType.EqualsICIC("N"))
            {
                // For manage type N, quantity on sub-lines carrying an SUCode is taken out of the
                // requested quantity and added back to the difference.
                var dstQuantity = source.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == dest["WMSLineNum"]).SubLines.Where(prp => prp.Properties.Exists(w=>w.Name.EqualsICIC("SUCode"))).Sum(prp => (Double)prp["Quantity"]);
                availableToAdd += dstQuantity;
                quantity -= dstQuantity;
            }
            // Zero or less drops the sub-line and its bin allocation instead of keeping them with
            // no quantity.
            if (quantity > 0)
            {
                // For manage type S, one sub-line may hold at most 1.
                if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase) && quantity > 1) return ResponseTools.GetErrorResponse("Quantity cannot be bigger from 1");
                if (this.CustomConfiguration.ReadBoolValue("SAPProductionIssueBlockIssueMoreThanOnOrder"))
                {
                    // Room left on the order for this sub-line, e.g. open 10 with 7 already picked,
                    // 2 of them on this sub-line, gives 5.
                    var availableByOrder = sourceProdLine.GetValue<Double>("OpenQuantity") - sourceProdLine.GetValue<Double>("Quantity") + (Double)sourceBatch["Quantity"];
                    if ((Decimal)quantity > (Decimal)availableByOrder) return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Cannot pick more than {0}"), availableByOrder));
                }
                sourceBatch["Quantity"] = quantity;
                sourceBatch["QuantityCatchWeight"] = (Double)dest["QuantityCatchWeight"];
                // When a bin allocation was found, it mirrors the sub-line quantity.
                if (destBatch != null) destBatch["Quantity"] = quantity;
            }
            else
            {
                sourceProdLine.BinAllocations.Remove(destBatch);
                sourceProdLine.SubLines.Remove(sourceBatch);

            }
            // In the 5-to-3 example the line quantity drops by 2, and with a new quantity of 0 it
            // drops by the whole 5.
            sourceProdLine["Quantity"] -= availableToAdd;
            CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, TransactionWMS.ProductionIssue, CheckPointValidationManager.Manager.GetCheckPointPickedType(dest["Type"]), source, dest, lineProperties: sourceProdLine, udf: sourceProdLine.UserFields);
            // HelperQty is built only after the line total has changed, so it works from the
            // updated properties.
            helperQty = new HelperQty(source, sourceProdLine.Properties, base.Connection, sourceProdLine.Properties["ItemCode"], dest["WMSLineNum"]);
            helperQty.SetQuantityProperty();
            var line = source.Childs[0];
            // Lines are reordered by Completed and then by FirstLocation, and written back into
            // the same list.
            var sortedEnumerable = line.Properties.OrderBy(prp => prp.Properties["Completed"]).ThenBy(prp => prp.Properties["FirstLocation"]).ToList();
            line.Properties.Clear();
            line.Properties.AddRange(sortedEnumerable);
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // The whole source document goes back as JSON, not just the edited line.
            response.Content = new ObjectContent<BusinessItem>(source, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }
    }
}
