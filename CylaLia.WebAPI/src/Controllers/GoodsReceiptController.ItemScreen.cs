/*
 * Web API endpoints for the goods receipt item screen. Each one takes business items posted by the
 * client, reads or changes header values and child collections, and returns the item as JSON or an
 * empty response. The serial list endpoint turns serial numbers into one-field rows. The refresh
 * endpoint rebuilds a line from its matching pallet. The validation endpoint throws while the
 * current line is unfinished, and the two Show endpoints switch which buttons are visible. The
 * handlers share no state besides the controller's Connection.
 */
#region using
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.ProcessForce.API;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Xml;


#endregion

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptController : CylaLia.Base.BaseController
    {
        #region Serialization
        [HttpGet]
        [HttpPut]
        [Route("api/GoodsReceipt/serializationserials", Name = "serializationserials")]
        public HttpResponseMessage GetSerializationSerials(BusinessItem value, int page = 0, int pageSize = 10)
        {
            HttpResponseMessage message = new HttpResponseMessage();
            var connection = Connection;
            int pages, count;
            List<SimpleBusinessItem> bis = new List<SimpleBusinessItem>();
            List<SimpleBusinessItem> serialItems = new List<SimpleBusinessItem>();
            // Reads SerialNumber from each sub line of the first property of the first child whose
            // Id matches "BinData", ignoring case.
            List<string> serialNumbers = value.Childs.Where(k => k.Id.EqualsIC("BinData")).FirstOrDefault().Properties.FirstOrDefault().SubLines.Select(z => z.GetValue<string>("SerialNumber")).ToList();
            foreach (var serialNumber in serialNumbers)
            {
                // Each serial number becomes a row with a single header property named Field1.
                SimpleBusinessItem serialItem = new SimpleBusinessItem();
                serialItem.Header.Add(new BusinessProperty { Name = "Field1", Value = serialNumber });
                serialItems.Add(serialItem);
            }

            // All rows go out in one page, so page and pageSize only feed the header. For example,
            // 25 serials with pageSize 10 still return all 25 rows, with pages 1 and count 25.
            pages = 1;
            count = serialItems.Count;
            bis.AddRange(serialItems);
            message.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "serializationdetails", page, pageSize, pages, count));
            message.Content = new ObjectContent(bis.ToArray().GetType(), bis.ToArray(), new JsonMediaTypeFormatter());
            return message;
        }
        #endregion
        [HttpPut]
        [Route("api/GoodsReceipt/RefreshItemData")]
        public HttpResponseMessage RefreshItemData(BusinessItemPlaceholder bItems)
        {
            HttpResponseMessage message = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = Connection;

            // The WMS line is expected at index 0 and the line to refresh at index 1.
            BusinessItem wmsLine = bItems.BusinessItems[0];
            BusinessItem result = bItems.BusinessItems[1];

            int wmsLineNum = result["WMSLineNum"];
            // The pallet is the first property of the WMS line's first child whose WMSLineNum
            // equals the one on result.
            var pallet = wmsLine.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);
            result["Quantity"] = pallet["Quantity"];
            result["DisplayQty"] = pallet["DisplayQty"];
            // Runs after the pallet quantities have already been copied onto result.
            BeforeAddNewSubLine(result);
            var attributesLines = result.Childs.Where(k => k.Id.EqualsIC("SerializationTemplateAttributeList")).FirstOrDefault();
            // The attribute list is cloned before Childs is cleared so it survives. It is re-added
            // after the pallet's child line, so result ends with at most two children in that
            // order.
            var binData = attributesLines?.Clone();
            result.Childs.Clear();
            result.Childs.Add(GetChildsLine(connection, pallet));
            if (binData != null)
                result.Childs.Add(binData);
            message.Content = new ObjectContent<BusinessItem>(result, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return message;
        }
        [HttpPut]
        [Route("api/GoodsReceipt/ValidateClickNextNewSubLine")]
        public HttpResponseMessage ValidateClickNextNewSubLine(BusinessItem value)
        {
            HttpResponseMessage message = new HttpResponseMessage(HttpStatusCode.NoContent);
            var connection = Connection;
            string distributionType = value.Header["Type"];
            bool lastBatchFilled = !string.IsNullOrEmpty((string)value["DistNumber"]);
            bool canAddItems = value.Header["Quantity"] > 0;
            bool lineOpen = value.Header["NoOfCreate"] > 0;
            // Any rule that matches throws, which the client receives as an error; if none match,
            // the response is 204. Example: BN with Quantity 0 and NoOfCreate 0 but DistNumber
            // "B1" throws. SN ignores Quantity, so Quantity 5 with an empty DistNumber and
            // NoOfCreate 0 passes. None checks only Quantity, and other types never throw.
            if (distributionType.Equals("BN") && (lastBatchFilled || canAddItems || lineOpen))
                throw new Exception(Translator.Translate("You must pick last Item"));
            if (distributionType.Equals("SN") && (lastBatchFilled || lineOpen))
                throw new Exception(Translator.Translate("You must pick last Item"));
            if (distributionType.Equals("None") && canAddItems)
                throw new Exception(Translator.Translate("You must pick last Item"));

            return message;
        }
        [HttpPut]
        [Route("api/GoodsReceipt/ShowBtnAutoCreation")]
        public HttpResponseMessage ShowBtnAutoCreation(BusinessItemPlaceholder bItems)
        {
            HttpResponseMessage message = new HttpResponseMessage(HttpStatusCode.OK);
            BusinessItem bItemSerial = bItems.BusinessItems[0];
            BusinessItem bItem = bItems.BusinessItems[1];
            // Shows the auto-creation button and hides the new sub line button;
            // ShowBtnGoToNewSubLine does the reverse.
            bItem.Header["ShowBtnAutoCreation"] = true;
            bItem.Header["ShowBtnGoToNewSubLine"] = false;
            // Since & binds tighter than ?:, the flag is true only when Type is BN, the serial
            // item header has DocumentLastBatch, and that value is non-empty. Exists is evaluated
            // even for other types.
            bItem.Header["ShowGenLastBatch"] = bItem.GetValue<string>("Type").EqualsIC("BN") & bItemSerial.Header.Exists(prp => prp.Name.EqualsIC("DocumentLastBatch")) ? !string.IsNullOrEmpty(bItemSerial.Header.GetValue<string>("DocumentLastBatch")) : false;
            message.Content = new ObjectContent<BusinessItem>(bItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return message;
        }

        [HttpPut]
        [Route("api/GoodsReceipt/ShowBtnGoToNewSubLine")]
        public HttpResponseMessage ShowBtnGoToNewSubLine(BusinessItem value)
        {
            HttpResponseMessage message = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = Connection;

            // A missing ItemCode is passed on as an empty string.
            bool updateQty = connection.IsCatchWeightItem(value.GetValue<string>("ItemCode", ""));
            value.Header["DistNumber"] = "";
            value.Header["ShowBtnGoToNewSubLine"] = true;
            value.Header["ShowBtnAutoCreation"] = false;
            value.Header["ShowGenLastBatch"] = false;
            // For catch weight items, QuantityCatchWeight is reset to 1.
            if (updateQty)
                value["QuantityCatchWeight"] = 1;

            message.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return message;
        }
    }
}
