/*
 * Prepares a batch line on a pick order for editing. It takes the posted business item and a WMS
 * line number, finds the matching child line and works out how much of that batch is on hand for
 * it. It then copies the line's values into the item's header and returns the item as JSON for the
 * client. Stock is read for the line's bin when it has a positive bin entry, otherwise for the
 * whole warehouse.
 */
namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Web.Http;
    using System.Web.Http.Description;

    using CylaLia.Base;
    using CylaLia.Base.Extensions;
    using CylaLia.Base.Tools;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.WebAPI.Model.BusinessItem.Base;
    using CylaLia.WebAPI.Model.TimeActionFilter;
    using CylaLia.WebAPI.Tools.Extensions;

    using CylaLia.Base.Extensions.Warehouse;
    using static CylaLia.Base.Extensions.Warehouse.WarehouseExtensions;

    [TimeActionFilter]
    public partial class PickOrdersController : BaseController
    {
        [HttpPut,
         Route("api/pickorders/editbatch", Name = "EditBatch1")]
        public HttpResponseMessage EditBatch(BusinessItem bi, int wmsLineNum = -1, double scannerQty = 0)
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);

            var conn = this.Connection;

            var transaction = bi.GetTransactionWMS();
            var wmsConn = this.Connection;

            // The edited line is the first child whose WMSLineNum equals wmsLineNum; with the
            // default of -1 only a line numbered -1 matches.
            var editedLine = bi.Childs[0].Properties.FirstOrDefault(l => l.GetValue<int>("WMSLineNum") == wmsLineNum);

            // Lines with a storage unit code are not edited here; the request ends with status 500
            // and empty content.
            var hasSU = editedLine.Properties.Exists(k => k.Name.EqualsICIC("SUCode"));
            if (hasSU)
            {
                return new HttpResponseMessage(HttpStatusCode.InternalServerError)
                           {
                               Content = new StringContent($"")
                           };
            }
            var pickType = "";
            if (bi.Header.Where(pr => pr.Name == "Type").Count() > 0) pickType = (string)bi["Type"];

            var sbiIsFromBaseDocument = bi.GetValue<bool>("SalesUoMFromBaseDocument", false);

            // With units from the base document, a line already stored (InDb) may be saved but not
            // deleted, and any other line the reverse. Otherwise saving is always allowed and
            // deleting only for pick type SN, compared ignoring case.
            if (sbiIsFromBaseDocument)
            {
                bi["AllowSave"] = editedLine.GetValue<bool>("InDb", false);
                bi["AllowDelete"] = !bi["AllowSave"];
            }
            else
            {
                bi["AllowSave"] = true;
                bi["AllowDelete"] = (pickType).EqualsICIC("SN");
            }      
            var itemCode = (string)bi["ItemCode"];
            var whsCode = (string)bi["WhsCode"];
            string distNumber = (string)editedLine["DistNumber"];
            // BinAbs wins over BinAbsEntry; with neither the value is -1, so the stock lookup
            // below goes by warehouse.
            var binAbsEntry = editedLine.Properties.Exists(k => k.Name.EqualsICIC("BinAbs")) ? editedLine.GetValue<int>("BinAbs") : editedLine.GetValue<int>("BinAbsEntry", -1);
            double stockQty = editedLine["Quantity"];

            double onHandQty = 0;
            if (binAbsEntry > 0)
                onHandQty = WarehouseExtensions.BatchOnHandQuantityForBin(this.Connection, transaction, distNumber, itemCode, binAbsEntry, 1);
            else
                onHandQty = WarehouseExtensions.BatchOnHandQuantityForWhs(this.Connection, transaction, distNumber, itemCode, whsCode, 1);

            // Converts on-hand stock into the line's unit, e.g. 120 with NumPerMsr 12 gives 10.
            if (sbiIsFromBaseDocument)
                onHandQty /= bi["NumPerMsr"];

            // A line that is not highlighted already holds its quantity, so that quantity is taken
            // off, e.g. 10 on hand minus a line of 4 gives 6.
            if (editedLine["Highlighted"].ToString().Equals("false", StringComparison.InvariantCultureIgnoreCase))
            {
                onHandQty -= editedLine["Quantity"];
            }
            bi["StockQuantity"] = onHandQty;
            // When the line has an open quantity, its own quantity is added back, so the
            // non-highlighted case above returns to 10 (10 − 4 + 4).
            if (editedLine.Properties.Exists(prp => prp.Name.Equals("OpenQuantity", StringComparison.InvariantCultureIgnoreCase)))
            {
                bi["OpenQuantity"] = editedLine.Properties["OpenQuantity"];
                bi["StockQuantity"] += stockQty;
            }
            if (binAbsEntry > 0)
                bi["BinCode"] = WarehouseExtensions.BinCode(wmsConn, binAbsEntry);
            bi["WMSLineNumChild"] = wmsLineNum;
            bi["DistNumber"] = distNumber;
            bi["BinAbsEntry"] = binAbsEntry;
            // The quantity stays in the line's unit, the unit StockQuantity and PreviousQuantity are
            // in, so the save compares and subtracts like with like.
            bi["Quantity"] = stockQty;
            // A missing or zero catch weight becomes 1.
            bi["QuantityCatchWeight"] = (editedLine.GetValue<double>("QuantityCatchWeight", 1) != 0 ? (editedLine.GetValue<double>("QuantityCatchWeight", 1)) : 1);
            bi["PreviousQuantity"] = stockQty;
            bi["EditBatchQty"] = true;
            // -1 marks a line with no serial or entry number; a SysNumber of -1 feeds the flag
            // below.
            bi["SysNumber"] = editedLine.Properties.Exists(k => k.Name.EqualsICIC("SysNumber")) ? editedLine.Properties["SysNumber"] : -1;
            bi["AbsEntry"] = editedLine.Properties.Exists(k => k.Name.EqualsICIC("AbsEntry")) ? editedLine.Properties["AbsEntry"] : -1;
            //ShowSerialSelectionBase indicates, whether SerialSelection was performed on previous pickorder (bug 27050)
            bi["ShowSerialSelectionBase"] = bi["SysNumber"] == -1 && conn.GetManageSerialMethodOnReleaseOnly(itemCode);

            // The modified item itself is the response body, serialized with the JSON formatter.
            result.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }
    }
}
