/*
 * Handles scanning in the pick-and-pack flow. SetStockQtyBatchMethod works out the stock available
 * for one batch, either in a bin or across a warehouse. It converts that stock into the workflow's
 * unit of measure and subtracts what the workflow's first child list has already picked.
 * ScanPickList turns a scanned barcode into a document number and checks it with the pick-list
 * custom query. If the check passes, it returns the pick-list details.
 * ScanSetStockQtyOnBinLocation repacks the first two business items and passes them to
 * SetStockQtyOnBinLocation.
 */
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    using Base;
    using CylaLia.WebAPI.Model.TimeActionFilter;
    using WMS.API.Services.Barcoder;


    public partial class PickAndPackController : BaseController
    {
        /// <summary>
        /// Setting dontSubstractPicked to true stores the raw converted on-hand quantity without
        /// subtracting anything already picked.
        /// </summary>
        private void SetStockQtyBatchMethod(TransactionWMS transactionWMS, WMSConnection conn, BusinessItem valueItemWorkflow, bool dontSubstractPicked = false)
        {
            string warehouse = valueItemWorkflow["WhsCode"];
            string serialCode = valueItemWorkflow["DistNumber"];
            string itemCode = valueItemWorkflow.Header["ItemCode"];

            bool binEnabled = conn.BinEnabled(warehouse);
            int binAbs = valueItemWorkflow["BinAbsEntry"];
            // NumPerMsr defaults to 1 when absent, so the quantity stays in stock units.
            double numPerMsr = valueItemWorkflow.GetValue<double>("NumPerMsr", 1);
            // The bin path runs only when the warehouse uses bins and BinAbsEntry is greater than
            // -1; otherwise the warehouse total is used.
            if (binEnabled && binAbs > -1)
            {
                double previousePicked = 0;
                // A child row matches when its BinAbs or BinAbsEntry equals the bin and its
                // DistNumber equals the batch, ignoring case. Each matching row contributes
                // Quantity minus DbQty, with DbQty treated as 0 when absent. For example, Quantity
                // 5 and DbQty 2 subtract 3.
                if (valueItemWorkflow.Childs[0] != null && !dontSubstractPicked)
                    previousePicked = valueItemWorkflow.Childs[0].Properties.Where(prp => ((prp.Properties.Exists(k => k.Name.EqualsICIC("BinAbs")) && prp["BinAbs"] == binAbs) || (prp.Properties.Exists(k => k.Name.EqualsICIC("BinAbsEntry")) && prp["BinAbsEntry"] == binAbs)) && prp["DistNumber"].Equals(serialCode, StringComparison.InvariantCultureIgnoreCase)).Sum(prp => (double)prp.Properties["Quantity"] - (prp.Properties.Exists(k => k.Name.EqualsICIC("DbQty")) ? (double)prp.Properties["DbQty"] : 0.0));

                // Worked example: an on-hand quantity of 100 with NumPerMsr 10 and 3 already
                // picked gives 100 / 10 - 3 = 7, written to the header's StockQuantity.
                valueItemWorkflow.Header["StockQuantity"] = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BatchOnHandQuantityForBin(Connection, transactionWMS, serialCode, itemCode, binAbs) / numPerMsr - previousePicked;
            }
            else
            {
                double previousePicked = 0;
                // Without a bin, rows are matched by batch number alone, so picks from every bin
                // count.
                if (valueItemWorkflow.Childs[0] != null && !dontSubstractPicked)
                    previousePicked = valueItemWorkflow.Childs[0].Properties.Where(prp => prp["DistNumber"].Equals(serialCode, StringComparison.InvariantCultureIgnoreCase)).Sum(prp => (double)prp.Properties["Quantity"] - (prp.Properties.Exists(k => k.Name.EqualsICIC("DbQty")) ? (double)prp.Properties["DbQty"] : 0.0));

                // The warehouse-level result goes to the item's own StockQuantity rather than its
                // header.
                valueItemWorkflow["StockQuantity"] = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BatchOnHandQuantityForWhs(conn, transactionWMS, serialCode, itemCode, warehouse) / numPerMsr - previousePicked;
            }
        }
        [HttpPut]
        [Route("api/PickAndPAck/ScanPickList")]
        [SupportedScanningSegments(ScanningSegments.DocNumber)]
        public HttpResponseMessage ScanPickList([FromBody] ScannerPlaceholder scannerData)
        {
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            var _conn = Connection;
            var barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            BusinessItem valueItemWorkflow = scannerData.BusinessItem;
            var result = barcoder.Parse(scannerData.ScannerData.RawData);
            TransactionWMS transactionWMS = valueItemWorkflow["TransactionWMS"];

            barcoder.Parse(scannerData.ScannerData.RawData);
            int docNumber = 0;
            // If the document number is not numeric, docNumber stays 0, and "0" is what gets
            // validated.
            int.TryParse(barcoder.GetDocNumber(), out docNumber);
            // The value is checked with the PickList custom query against the workflow header and
            // its user fields; a failure returns an error response.
            var isValid = CustomQueryManager.Manager.ValidScannerValue(docNumber.ToString(),_conn, Request, transactionWMS, CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.PickList, header: valueItemWorkflow, userFields: valueItemWorkflow.UserFields);

            if (!isValid)
                return ResponseTools.GetErrorResponse("Pick list was not found");
            // DocEntry is stored on the workflow before the details are loaded for that document.
            valueItemWorkflow["DocEntry"] = docNumber;
            return PickListDetailsForCustomer(valueItemWorkflow, docNumber);
        }

        [HttpPut]
        [Route("api/PickAndPAck/ScanSetStockQtyOnBinLocation")]
        public HttpResponseMessage ScanSetStockQtyOnBinLocation([FromBody] ScannerPlaceholder scannerData)
        {
            // The placeholder must hold at least two business items, the transaction first and the
            // item details second; that order is kept in the new placeholder.
            var tranaction = scannerData.PlaceHolder.BusinessItems[0];
            var itemDetails = scannerData.PlaceHolder.BusinessItems[1];
            var businessItemPlaceholder = new BusinessItemPlaceholder();
            businessItemPlaceholder.BusinessItems.Add(tranaction);
            businessItemPlaceholder.BusinessItems.Add(itemDetails);
            return SetStockQtyOnBinLocation(businessItemPlaceholder);
        }
    }
}
