/*
 * Handles an HTTP PUT that readies one receipt line for quantity editing: it finds the chosen
 * sub-line in the item's first child collection, loads batch or serial custom fields for it, and
 * copies its bin, quantity, catch weight, location and user fields onto the item. The edited item
 * is sent back as JSON with status OK.
 */
using CylaLia.Base;
using CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.BaseLayer;
using CylaLia.Connection;
using CylaLia.ProcessForce.API;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        [HttpPut]
        [Route("api/GoodsReceiptPO/SetEditLineQty")]
        public HttpResponseMessage SetEditLineQty(BusinessItem item, int subLineNum, string scanValueRawData = "")
        {
            WMSConnection company = (WMSConnection)Request.GetWMSConnection(true);

            // Sub-lines are matched by their LineId property, and the first match wins; every read
            // below depends on a sub-line with this LineId being present.
            var subBusinessItemData = item.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["LineId"] == subLineNum);
            string itemCode = item["ItemCode"];
            string invType = item.Header["Type"];
            string uom = item["UoM"];
            string sLocation = subBusinessItemData["DistNumber"];
            double quantity = subBusinessItemData["Quantity"];
            double quantityCatchWeight = 0;

            // The header Type selects which custom-field reader loads the sub-line: "BN" reads
            // batch fields, and "SN" reads serial fields.
            if (invType.Equals("BN"))
            {
               item.Header["ShowGenLastBatch"] = false;
                var customFieldReader = new CustomFieldWorkflowReader(company, TransactionWMS.InventoryIssue, CustomFieldItemTypeEnum.BatchType);
                customFieldReader.LoadSubLine(subBusinessItemData, item);
            }
            if (invType.Equals("SN"))
            {
                var customFieldReader = new CustomFieldWorkflowReader(company, TransactionWMS.InventoryIssue, CustomFieldItemTypeEnum.SN);
                customFieldReader.LoadSubLine(subBusinessItemData, item);
            }

            if (item["BinEnabled"])
            {
                item["BinCode"] = subBusinessItemData["Location"];
                // BinAbsEntry is copied only when the sub-line carries that property, so the item
                // keeps its earlier value otherwise.
                if (subBusinessItemData.Properties.Exists(k => k.Name.EqualsICIC("BinAbsEntry"))) item["BinAbsEntry"] = subBusinessItemData["BinAbsEntry"];
            }

            item["Quantity"] = quantity == 0 ? quantityCatchWeight : quantity;

            // When the line's UoM differs from the item's inventory UoM, the sub-line's own catch
            // weight is used, defaulting to 0.0; otherwise the factor is 1.
            if (!uom.EqualsICIC(company.GetInventoryUoM(itemCode)))
            {
                item["QuantityCatchWeight"] = subBusinessItemData.GetValue("QuantityCatchWeight", 0.0);

            }
            else
            {
                item["QuantityCatchWeight"] = 1;
            }

            item["Location"] = subBusinessItemData["Location"];
            item["DistNumber"] = sLocation;
            item["ShowEditQty"] = true;
            item["SubLineNum"] = subLineNum;
            item.UserFields = subBusinessItemData.UserFields;
            // The location is locked whenever the sub-line carries an SUCode property, whatever
            // its value.
            item["BlockLocation"] = subBusinessItemData.Properties.Exists(k => k.Name.EqualsICIC("SUCode"));
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent(typeof(BusinessItem), item, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }

}
