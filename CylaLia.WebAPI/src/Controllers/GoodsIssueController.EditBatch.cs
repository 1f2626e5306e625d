/*
 * Prepares a goods-issue business item for editing one batch line and returns it as JSON. It finds
 * the child line by WMS line number, sets save and delete permissions, and works out the batch
 * stock still available at the line's bin or warehouse. It then copies the line's batch, bin,
 * quantity and serial values into the item's header.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class GoodsIssueController : BaseController
    {
        [HttpPut]
        [Route("api/goodsissue/editbatch", Name = "EditBatch")]
        public HttpResponseMessage EditBatch(BusinessItem bi, int wmsLineNum = -1, double scannerQty = 0)
        {
            var httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = Connection;
            var transactionType = bi.GetTransactionWMS();
            // Only the first child collection is searched, and the first line whose WMSLineNum
            // equals the argument becomes the line being edited.
            var item = bi.Childs.First().Properties.FirstOrDefault(l => l.GetValue<int>("WMSLineNum") == wmsLineNum);
            // Lines whose DisplayQty is STU, in any letter case, get an empty 500 response before
            // the item is changed.
            if (item["DisplayQty"].ToString().Equals("STU", StringComparison.InvariantCultureIgnoreCase))
            {
                var response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                response.Content = new StringContent("");
                return response;
            }
            var types = "";

            // Type is read only when the header has it; otherwise types stays empty and
            // AllowDelete below is false.
            if (bi.Header.Count(pr => pr.Name == "Type") > 0)
                types = bi["Type"];

            var salesUoMFromBaseDocument = bi.GetValue<bool>("SalesUoMFromBaseDocument", false);
            // With the base document's sales unit, saving is allowed only for lines already in the
            // database and deleting only for the others.
            if (salesUoMFromBaseDocument)
            {
                bi["AllowSave"] = item.GetValue<bool>("InDb", false);
                bi["AllowDelete"] = !bi["AllowSave"];
            }
            else
            {
                bi["AllowSave"] = true;
                bi["AllowDelete"] = types.EqualsICIC("SN");
            }

            string itemcode = bi["ItemCode"];
            string warehouse = bi["WhsCode"];
            string distNumber = item["DistNumber"];

            // BinAbs wins over BinAbsEntry; with neither, binabsid is -1 and stock is read for the
            // whole warehouse.
            var binabsid =
                ((System.Collections.Generic.List<BusinessProperty>)item.Properties).Exists(k => k.Name.EqualsICIC("BinAbs"))
                    ? item.GetValue<int>("BinAbs")
                    : item.GetValue<int>("BinAbsEntry", -1);

            double previousQuantity = item["Quantity"];
            var stockquantity = 0.0;
            stockquantity = binabsid > 0
                    ? Connection.BatchOnHandQuantityForBin(transactionType, distNumber, itemcode, binabsid, 1d, -1, true, true, -1, "", true)
                    : Connection.BatchOnHandQuantityForWhs(transactionType, distNumber, itemcode, warehouse, 1d, -1, "");
            // Converts base units into sales units, e.g. 120 on hand with NumPerMsr 12 gives 10.
            if (salesUoMFromBaseDocument)
                stockquantity /= bi["NumPerMsr"];

            // A line that is not highlighted has its own quantity removed from stock, e.g. 10 on
            // hand and 3 on the line leaves 7.
            if ("false".Equals(item["Highlighted"].ToString(), StringComparison.InvariantCultureIgnoreCase))
                stockquantity -= item["Quantity"];

            bi["StockQuantity"] = stockquantity;
            if (item.Properties.Exists(prp => prp.Name.Equals("OpenQuantity", StringComparison.InvariantCultureIgnoreCase)))
            {
                bi["OpenQuantity"] = item.Properties["OpenQuantity"];
                // The open quantity and the line's previous quantity are added back to the stock
                // figure.
                bi["StockQuantity"] += item["OpenQuantity"] + previousQuantity;
            }

            if (binabsid > 0)
                bi["BinCode"] = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BinCode(connection, binabsid);
            bi["WMSLineNumChild"] = wmsLineNum;
            bi["DistNumber"] = distNumber;
            bi["BinAbsEntry"] = binabsid;
            // Converts back to base units, e.g. a previous quantity of 2 with NumPerMsr 12 gives
            // 24.
            bi["Quantity"] = previousQuantity * (salesUoMFromBaseDocument ? bi["NumPerMsr"] : 1d);
            // A zero catch weight is replaced by 1, and a missing one also gives 1.
            bi["QuantityCatchWeight"] = item.GetValue<double>("QuantityCatchWeight", 1) != 0
                    ? item.GetValue<double>("QuantityCatchWeight", 1)
                    : 1;
            bi["PreviousQuantity"] = previousQuantity;
            bi["EditBatchQty"] = true;

            // -1 marks a line without SysNumber; AbsEntry below follows the same rule.
            bi["SysNumber"] = item.Properties.Exists(k => k.Name.EqualsICIC("SysNumber"))
                ? item.Properties["SysNumber"]
                : -1;
            bi["AbsEntry"] = item.Properties.Exists(k => k.Name.EqualsICIC("AbsEntry"))
                ? item.Properties["AbsEntry"]
                : -1;
            // Serial selection is offered only when the line has no SysNumber and the connection
            // reports that the item's serials are managed on release only.
            bi["ShowSerialSelectionBase"] = bi["SysNumber"] == -1 && connection.GetManageSerialMethodOnReleaseOnly(itemcode);

            httpResponseMessage.Content = new ObjectContent<BusinessItem>(bi,
                new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return httpResponseMessage;
        }
    }
}
