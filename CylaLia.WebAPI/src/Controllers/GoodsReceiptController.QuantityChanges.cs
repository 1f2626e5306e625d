/*
 * Two PUT endpoints change quantities on a business item sent by the client and return the changed
 * item as JSON. IncreaseQuantity adds one to the item's Quantity. RemoveSubLine works in two
 * calls: without ignoreQuestion it only returns a translated yes/no prompt. When resent with
 * ignoreQuestion set, it deletes one serial sub line and its bin allocation from the matching
 * receipt line, lowers that line's Quantity and recalculates its quantity properties with
 * HelperQty.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptController : CylaLia.Base.BaseController
    {
        [HttpPut]
        [Route("api/GoodsReceipt/IncreaseQuantity")]
        public HttpResponseMessage IncreaseQuantity([FromBody]BusinessItem value, bool ignoreQuestion = false, string printerName = "") {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // The change applies only to the received object, which is echoed back.
            value["Quantity"] += 1;
            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }


        [HttpPut]
        [Route("api/GoodsReceipt/RemoveSubLine")]
        public HttpResponseMessage RemoveSubLine([FromBody] BusinessItemPlaceholder value, bool ignoreQuestion = false)
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection connection = this.Request.GetWMSConnection(true);

            // Index 0 holds the full receipt and index 1 the selected serial entry, so the body
            // needs at least two items.
            var origin = value.BusinessItems[0];
            var subItem = value.BusinessItems[1];
            var subLineNum = (int)subItem.Header["SubLineNum"];

            // Finds the receipt line in the first child whose WMSLineNum equals the selected
            // entry's.
            var wmsLineNumContainer = origin.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == subItem["WMSLineNum"]);
            // Repeats that lookup, then takes the sub line and bin allocation whose LineId equals
            // the header's SubLineNum.
            var itemInListContainer = origin.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == subItem["WMSLineNum"]).SubLines.FirstOrDefault(prp => prp["LineId"] == subLineNum);
            var binQuantityContainer = origin.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == subItem["WMSLineNum"]).BinAllocations.FirstOrDefault(prp => prp["LineId"] == subLineNum);

            // Nothing is changed on this pass, so the client must resend the same body with
            // ignoreQuestion=true to delete.
            if (!ignoreQuestion) {
                var question = string.Format(base.Translator.Translate("Are you sure to delete Serial '{0}' from the list ?"), subItem["DistNumber"]);
                var no = base.Translator.Translate("No");
                var yes = base.Translator.Translate("Yes");
                return ResponseTools.GetConfirmationResponse(question, yes, no, "");
            } else {
                wmsLineNumContainer.BinAllocations.Remove(binQuantityContainer);
                wmsLineNumContainer.SubLines.Remove(itemInListContainer);
                // One unit is subtracted for the removed serial, so Quantity stays in step with
                // the removed sub line.
                wmsLineNumContainer["Quantity"] -= 1;
                
                HelperQty helper = new HelperQty(origin, wmsLineNumContainer.Properties, base.Connection, wmsLineNumContainer["ItemCode"], subItem.Header["WMSLineNum"]);
                helper.SetQuantityProperty();

                // The whole receipt is returned, not just the edited line.
                result.Content = new ObjectContent<BusinessItem>(origin, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                return result;
            }
        }
    }
}
