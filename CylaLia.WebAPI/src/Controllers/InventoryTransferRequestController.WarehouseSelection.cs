/*
 * Web API actions for an inventory transfer request that set source and destination warehouses on
 * the document header and its lines. Each action gets the WMS connection from the request, updates
 * fields on the posted business item and returns that item as JSON with status OK. When a check
 * fails, the action instead returns status 500 with a translated plain-text message. Header
 * selections look up the warehouse name in OWHS to build a display string, while line actions copy
 * warehouse codes onto child lines.
 */
using CylaLia.Base.Managers;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class InventoryTransferRequestController : BaseController
    {
        [HttpPut]
        [Route("api/InventoryTransferRequest/ShowSelectFromWhsLine")]
        public HttpResponseMessage ShowSelectFromWhsLine(BusinessItem item)
        {
            HttpResponseMessage resp = new HttpResponseMessage(HttpStatusCode.OK);
            var company = Request.GetWMSConnection();
            // Nothing is looked up here; the item comes back with only this flag set to true.
            item["ShowWarehouses"] = true;
            resp.Content = new ObjectContent<BusinessItem>(item, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return resp;
        }

        [HttpPut]
        [Route("api/InventoryTransferRequest/RefreshStockQuantityFromWhs")]
        public HttpResponseMessage RefreshStockQuantityFromWhs(BusinessItem item)
        {
            HttpResponseMessage resp = new HttpResponseMessage(HttpStatusCode.OK);
            var company = Request.GetWMSConnection();
            string WhsCode = item["WhsCode"];
            string ToWhsCode = item["ToWhsCode"];
            // Equal codes are rejected (compared case-insensitively, so "w1" matches "W1") only
            // when a destination is present and the source warehouse is not bin-enabled, so a
            // bin-enabled warehouse passes this check even when it matches the destination.
            if (!string.IsNullOrEmpty(ToWhsCode) && !company.BinEnabled(WhsCode)
                && WhsCode.Equals(ToWhsCode, StringComparison.InvariantCultureIgnoreCase))
            {
                // The error uses status 500 with translated plain text, not a JSON business item.
                var errorMessage = new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
                errorMessage.Content = new StringContent(Translator.Translate("Source warehouse must be different from destination"));
                return errorMessage;
            }
            TransactionWMS transactionWMS = BusinessItemTools.GetTransactionWMS(item);
            // The quantity is read using the header's ItemCode and WhsCode for the transaction
            // type taken from the item, and it replaces any earlier StockQuantity.
            item["StockQuantity"] = company.ItemOnHandQuantityForWhs(transactionWMS, item.Header.GetValue<string>("ItemCode"), item.Header.GetValue<string>("WhsCode"));
            resp.Content = new ObjectContent<BusinessItem>(item, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return resp;
        }

        [HttpPut]
        [Route("api/InventoryTransferRequest/SelectFromWhs")]
        public HttpResponseMessage SelectFromWhs(BusinessItem value)
        {
            HttpResponseMessage resp = new HttpResponseMessage(HttpStatusCode.OK);
            var company = Request.GetWMSConnection();
            string whsCode = (value["WhsCode"]);
            // Single quotes are doubled so the code fits inside the SQL string literal below, e.g.
            // A'B becomes A''B.
            string safeWhsCode = whsCode?.Replace("'", "''");
            string whsName = company.ExecuteScalar<string>($"SELECT \"WhsName\" FROM \"OWHS\" WHERE \"WhsCode\" = N'{safeWhsCode}'");
            // Builds a "code: name" string, e.g. W1 with name Main gives "W1: Main".
            value["WhsDisplay"] = string.Format("{0}: {1}", whsCode, whsName);
            // For this workflow, the workflow ID is compared case-insensitively, and every line in
            // the first child gets the new source warehouse; other workflows only get a new child.
            if (value.WorkflowID.Equals("InventoryTransferRequestFromMor", StringComparison.InvariantCultureIgnoreCase))
            {
                var prop = value.Childs[0].Properties;
                foreach (var item in prop)
                {
                    item["WhsCode"] = whsCode;
                    item["DisplayFromWhs"] = string.Format("{0} {1}", Translator.Translate("From Whs:"), whsCode);
                    // This runs after WhsCode is set, so the stock status reflects the newly
                    // chosen warehouse.
                    BusinessItemTools.SetStockStatusProperty(item, company, TransactionWMS.InventoryTransferRequest, item["ItemCode"], item["WhsCode"], item["Quantity"]);
                    ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.InventoryTransferRequest, value, item, company);
                }
            }
            else
            {
                // Each call in other workflows appends another empty child, so repeated calls add
                // more children.
                value.Childs.Add(new SubBusinessItem());
            }
            resp.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return resp;
        }

        [HttpPut]
        [Route("api/InventoryTransferRequest/SelectToWhs")]
        public HttpResponseMessage SelectToWhs(BusinessItem value)
        {
            HttpResponseMessage resp = new HttpResponseMessage(HttpStatusCode.OK);
            var company = Request.GetWMSConnection();
            string fromWhsCode = value["WhsCode"] as string;
            string toWhsCode = value["ToWhsCode"] as string;
            string safeToWhsCode = toWhsCode?.Replace("'", "''");
            // Quotes are doubled the same way as in SelectFromWhs before the code goes into the
            // literal.
            string toWhsName = company.ExecuteScalar<string>($"SELECT \"WhsName\" FROM \"OWHS\" WHERE \"WhsCode\" = N'{safeToWhsCode}'");
            value["ToWhsDisplay"] = string.Format("{0}: {1}", toWhsCode, toWhsName);
            resp.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return resp;
        }

        [HttpPut]
        [Route("api/InventoryTransferRequest/SelectToWhsLine")]
        public HttpResponseMessage SelectToWhsLine(BusinessItemPlaceholder items)
        {
            HttpResponseMessage resp = new HttpResponseMessage(HttpStatusCode.OK);
            var company = Request.GetWMSConnection();
            // The placeholder holds two items: the first is the full document that is updated and
            // returned, and the second carries the target line's WMSLineNum and the chosen
            // ToWhsCode.
            var value = items.BusinessItems[0];
            var valuefrom = items.BusinessItems[1];
            // First throws if no line in the first child has a matching WMSLineNum.
            var line = ((SubBusinessItem)value.Childs[0]).Properties.First(prp => prp.Properties["WMSLineNum"] == valuefrom["WMSLineNum"]);
            string fromWhsCode = line["WhsCode"] as string;
            string toWhsCode = valuefrom["ToWhsCode"] as string;
            // Unlike RefreshStockQuantityFromWhs, there is no empty-destination guard, and the
            // same-warehouse rule applies only when the source is not bin-enabled.
            if (!company.BinEnabled(fromWhsCode)
                && fromWhsCode.Equals(toWhsCode, StringComparison.InvariantCultureIgnoreCase))
            {
                var errorMessage = new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
                errorMessage.Content = new StringContent(Translator.Translate("Destination warehouse must be different from source"));
                return errorMessage;
            }

            // Only the matched line changes; the response returns the first item, not the
            // placeholder.
            line["ToWhsCode"] = valuefrom["ToWhsCode"];
            line["DisplayToWhs"] = string.Format("{0} {1}", Translator.Translate("To Whs:"), valuefrom["ToWhsCode"]);
            resp.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return resp;
        }

        [HttpPut]
        [Route("api/InventoryTransferRequest/PutAwayAll")]
        public HttpResponseMessage PutAwayAll(BusinessItem value)
        {
            HttpResponseMessage resp = new HttpResponseMessage(HttpStatusCode.OK);
            var company = Request.GetWMSConnection();
            string toWhsCode = value["ToWhsCode"] as string;
            // Fills the header destination into each line of the first child that passes the
            // checks below, skipping the others without failing the request.
            var lines = value.Childs[0].Properties;
            foreach (var line in lines)
            {
                string fromWhsCode = line["WhsCode"] as string;
                string itemCode = line["ItemCode"] as string;
                // Lines that already have a destination keep it.
                if (!String.IsNullOrEmpty(line["ToWhsCode"]))
                    continue;
                // A line whose non-bin source equals the destination is skipped silently, whereas
                // SelectToWhsLine returns an error in the same case.
                if (!company.BinEnabled(fromWhsCode) &&
                    fromWhsCode.Equals(toWhsCode, StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }
                // Lines whose item is not enabled in the destination warehouse are left without a
                // destination.
                if (!company.IsWarehouseEnabledForItem(toWhsCode, itemCode))
                {
                    continue;
                }
                // For example, with destination W2, a line from W1 with no ToWhsCode gets
                // ToWhsCode W2 and a translated "To Whs: W2" display.
                line["ToWhsCode"] = toWhsCode;
                line["DisplayToWhs"] = string.Format("{0} {1}", Translator.Translate("To Whs:"), toWhsCode);
            }
            resp.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return resp;
        }
    }
}
