/*
 * Two PUT endpoints prepare a goods-receipt business item for sub-line entry and return it as
 * JSON. BeforeAddNewSubLine resets the header for a blank sub-line. SetEditLineQty copies one
 * existing sub-line's values into the header for editing and stores its LineId in SubLineNum. In
 * both, the header Type value picks the custom field reader: "BN" uses the default reader, "SN"
 * uses the serial one, and other types get neither.
 */
using System;
using CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow;
using CylaLia.Tools.Documents.Enums;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Tools.Documents;
using Newtonsoft.Json.Linq;
using System.Linq;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using static CylaLia.WebAPI.Model.Document;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using static CylaLia.WebAPI.Tools.Extensions.ItemsExtensions;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptController : CylaLia.Base.BaseController
    {
        [HttpPut]
        [System.Web.Http.Route("api/GoodsReceipt/BeforeAddNewSubLine")]
        public HttpResponseMessage BeforeAddNewSubLine(CylaLia.WebAPI.Model.BusinessItem.BusinessItem bi)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);

            var wmsConnection = this.Connection;
            var catchWeight = wmsConnection.IsCatchWeightItem(bi.GetValue<string>("ItemCode"));
            // SerializedItem is read only when the header has that property, matched ignoring
            // case. When the property is absent the flag is false and the indexer is not used.
            bool serializedFlag = ((List<BusinessProperty>)bi.Header).Exists(k => k.Name.EqualsICIC("SerializedItem")) && bi["SerializedItem"];
            bi["Quantity"] = 0;

            bi["NoOfCreate"] = 0;
            // The bin falls back to DefaultBinCode unless the GoodsReceiptKeepSelectedBinLocation
            // setting is true (it defaults to false) or the item is serialized.
            if (CustomConfiguration.ReadBoolValue("GoodsReceiptKeepSelectedBinLocation", false) == false && !serializedFlag)
                bi["BinCode"] = bi["DefaultBinCode"];
            bi["ShowEditQty"] = false;
            ((List<BusinessProperty>)bi.UserFields).Clear();
            string typeInBatch = bi["Type"];
            // The comparison is case-sensitive, so "bn" matches neither branch and only the resets
            // above apply.
            if (typeInBatch.Equals("BN"))
            {
                if (catchWeight)
                {
                    // For catch-weight batch items the catch-weight quantity starts at 1, and
                    // DistNumber keeps its current value.
                    bi["QuantityCatchWeight"] = 1;
                }
                else
                {
                    if (!serializedFlag)
                        bi["DistNumber"] = "";
                }

                bi["ShowGenLastBatch"] = true;

                var reader = new CustomFieldWorkflowReader(wmsConnection, TransactionWMS.GoodsReceipt);
                reader.Clean(bi);
            }
            else if (typeInBatch.Equals("SN"))
            {
                // A serial sub-line holds one unit with a new number, so Quantity is raised back
                // to 1 after the reset to 0 above.
                bi["DistNumber"] = "";
                bi["Quantity"] = 1;
                var reader = new CustomFieldWorkflowReader(wmsConnection, TransactionWMS.GoodsReceipt, CustomFieldItemTypeEnum.Serial);
                reader.Clean(bi);
            }
            response.Content = new ObjectContent<CylaLia.WebAPI.Model.BusinessItem.BusinessItem>(bi, new JsonMediaTypeFormatter());

            return response;
        }

        [System.Web.Http.Route("api/GoodsReceipt/SetEditLineQty")]
        [HttpPut]
        public HttpResponseMessage SetEditLineQty(CylaLia.WebAPI.Model.BusinessItem.BusinessItem item, int subLineNum, string scanValueRawData = "")
        {
            var wmsConnection = Request.GetWMSConnection(true);

            // The sub-line is looked up by LineId in the first child collection.
            var subLine = item.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["LineId"] == subLineNum);
            var itemCode = item.GetValue<string>("ItemCode");
            string itemType = item.Header["Type"];
            string batchNumber = subLine["DistNumber"];
            double quantity = subLine["Quantity"];
            var quantityItem = 0.0;

            if (itemType.Equals("BN"))
            {
                item.Header["ShowGenLastBatch"] = false;
                var itemReader = new CustomFieldWorkflowReader(wmsConnection, TransactionWMS.GoodsReceipt);
                itemReader.LoadSubLine(subLine, item);
            }

            if (itemType.Equals("SN"))
            {
                var serialReader = new CustomFieldWorkflowReader(wmsConnection, TransactionWMS.GoodsReceipt, CustomFieldItemTypeEnum.Serial);
                serialReader.LoadSubLine(subLine, item);
            }

            // The bin is copied from the sub-line only for bin-enabled items.
            if (item["BinEnabled"])
                item["BinCode"] = subLine["Location"];

            // quantityItem is 0.0, so a sub-line quantity of 0 stays 0 in the header.
            item["Quantity"] = quantity == 0 ? quantityItem : quantity;
            item["QuantityCatchWeight"] = 1;
            item["DistNumber"] = batchNumber;
            item["ShowEditQty"] = true;
            item["SubLineNum"] = subLineNum;
            // The header takes the sub-line's user-field list, replacing its own.
            item.UserFields = subLine.UserFields;
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<CylaLia.WebAPI.Model.BusinessItem.BusinessItem>(item, new JsonMediaTypeFormatter());

            return response;
        }
    }
}
