/*
 * Handles a PUT that prepares a production receipt item for editing the quantity of one of its
 * sub-lines. It finds the sub-line by LineId in the item's first child collection and loads batch
 * or serial custom field workflow data for it, depending on the header Type. It then copies the
 * sub-line's location, quantity and distribution number onto the item and flags it for quantity
 * editing. The modified item is returned as JSON with status 200.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Documents.Enums;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Mvc;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class SAPProductionReceiptController : BaseController
    {
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/SAPProductionReceipt/SetEditLineQty")]
        public HttpResponseMessage SetEditLineQty(BusinessItem item, int subLineNum, string scanValueRawData = "")
        {
            WMSConnection connection = Request.GetWMSConnection(true);
            // Sub-lines live in the first child collection; the first one whose LineId equals
            // subLineNum is used, even if several match.
            SubBusinessItemContainer Line = item.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["LineId"] == subLineNum);
            string ItemCode = (string)item["ItemCode"];
            string Type = (string)item.Header["Type"];
            string BatchNumber = (string)Line["DistNumber"];
            double Quantity = Convert.ToDouble(Line["Quantity"]);
            double QuantityCatchWeight = 0;


            // Batch items ("BN") also hide the option to generate the last batch before the batch
            // custom fields are loaded for the sub-line.
            if (Type.Equals("BN"))
            {
                item.Header["ShowGenLastBatch"] = false;
                CustomFieldWorkflowReader cfw = new CustomFieldWorkflowReader(connection, TransactionWMS.ProductionReceipt, CustomFieldItemTypeEnum.Batch);
                cfw.LoadSubLine(Line, item);
            }

            if (Type.Equals("SN"))
            {
                CustomFieldWorkflowReader cfw = new CustomFieldWorkflowReader(connection, TransactionWMS.ProductionReceipt, CustomFieldItemTypeEnum.Serial);
                cfw.LoadSubLine(Line, item);
            }

            // A bin code is set only for bin-enabled items, and it is taken from the sub-line's
            // Location.
            if (item["BinEnabled"])
            {
                item["BinCode"] = Line["Location"];
            }

            item["Quantity"] = (Quantity == 0 ? QuantityCatchWeight : Quantity);
            item["QuantityCatchWeight"] = 1;
            item["DistNumber"] = BatchNumber;
            item["ShowEditQty"] = true;
            // The sub-line number is stored on the returned item, so the response shows which
            // sub-line the edit applies to.
            item["SubLineNum"] = subLineNum;
            HttpResponseMessage r = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ObjectContent<BusinessItem>(item, new JsonMediaTypeFormatter())
            };
            return r;
        }
    }
}
