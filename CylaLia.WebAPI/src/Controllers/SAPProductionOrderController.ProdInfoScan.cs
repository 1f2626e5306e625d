/*
 * Three PUT endpoints of the production order controller. ProdInfoScan parses a scan against a
 * production order line, resolves the warehouse, checks on-hand stock and writes quantity and
 * display flags onto the scanned item. ValidateBatchOnReceipt checks a receipt quantity against
 * the planned quantity. SetEditLineQty loads a sub-line quantity into a receipt header for
 * editing. Both of those last two read the production header at index 0 and the receipt header at
 * index 1 of the posted placeholder, so callers must send both in that order.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

using CylaLia.Base;
using CylaLia.Base.Extensions.BusinessItem;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Core.DI.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SAPProductionOrderController : BaseController
    {
        /// <summary>
        /// The response content wraps the same item instance that later steps change, so the fields
        /// set below are the ones serialized, unless an error response is returned instead.
        /// </summary>
        [HttpPut]
        [Route("api/productionorders/scan/prodinfo")]
        [SupportedScanningSegments(new string[] { "BatchNumber" })]
        public HttpResponseMessage ProdInfoScan([FromBody] Model.Placeholders.ScannerPlaceholder scannerData, string scannerValue = "")
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            BusinessItem scannedProdItem = scannerData.BusinessItem;

            var trans = BusinessItemTools.GetTransactionWMS(scannedProdItem);

            result.Content = new ObjectContent<BusinessItem>(scannedProdItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            var barcoder = BarcoderSelector.SelectBarcoder(this.Decoder, scannerData, Connection.Token, Connection.IsHana);
            barcoder.Parse(scannerData.ScannerData.RawData);

            string itemCode = scannedProdItem["ItemCode"];
            string whsCode = scannedProdItem["WhsCode"];
            var barcoderQty = barcoder.GetQuantity();
            var batchNumber = barcoder.GetBatch();
            // When the barcode holds no batch segment, the whole raw scan is treated as the batch
            // number.
            if (string.IsNullOrEmpty(batchNumber))
                batchNumber = barcoder.RawData;
            var barcoderQtyStr = barcoder.GetQuantity();
            var targetNumberStr = barcoder.GetSUIdentifier();

            // Only the "B" branch looks at batches; an "S" item comes back unchanged, and any
            // other type gets a plain item stock check.
            var itemMngType = ItemUtils.GetItemManageType(Connection.Token, itemCode);
            if (itemMngType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
            {
                if (String.IsNullOrEmpty(whsCode))
                {
                    // Single quotes are doubled because the values are formatted straight into
                    // N'...' SQL string literals.
                    var escapedItemCode = itemCode?.Replace("'", "''");
                    var escapedBatchNumber = batchNumber?.Replace("'", "''");
                    // Counts the rows joined from the batch tables for this item and batch number,
                    // which is how many warehouse quantity records exist for the batch.
                    var sql = String.Format(@"SELECT Count(*)  FROM ""OBTN"" T0
                        INNER JOIN ""OBTQ"" T1 ON T0.""AbsEntry"" = T1.""MdAbsEntry""
                        WHERE T0.""ItemCode"" = N'{0}' AND T0.""DistNumber"" = N'{1}'", escapedItemCode, escapedBatchNumber);
                    var batches = Connection.ExecuteScalar<int>(sql);

                    // Exactly one row means the warehouse is unambiguous, so it is read and stored
                    // on the item. Zero or several rows instead set a batch filter and flags so
                    // the client can show the batches with their locations.
                    if (batches == 1)
                    {
                        sql = String.Format(@"SELECT T1.""WhsCode"" FROM ""OBTN"" T0
                        INNER JOIN ""OBTQ"" T1 ON T0.""AbsEntry"" = T1.""MdAbsEntry""
                        WHERE T0.""ItemCode"" = N'{0}' AND T0.""DistNumber"" = N'{1}'", escapedItemCode, escapedBatchNumber);
                        whsCode = Connection.ExecuteScalar<string>(sql);
                        scannedProdItem["WhsCode"] = whsCode;
                    }
                    else
                    {
                        scannedProdItem["BatchFilter"] = batchNumber;
                        scannedProdItem["ShowBatchesWithLocation"] = true;
                        scannedProdItem["ShowQty"] = true;
                    }
                }
                // After the multi-row case whsCode is still empty, so no stock check runs and the
                // item is returned with only the filter flags.
                if (!String.IsNullOrEmpty(whsCode))
                {
                    // A batch with zero or negative stock in the warehouse ends the request with
                    // an error response instead of the OK result.
                    var qtyOnStock = Connection.BatchOnHandQuantityForWhs(trans, batchNumber, itemCode, whsCode);
                    if (qtyOnStock > 0)
                    {
                        scannedProdItem["DistNumber"] = batchNumber;
                        scannedProdItem["ShowBatchesWithLocation"] = false;
                        scannedProdItem["ShowQty"] = true;

                        if (barcoderQty > 0)
                        {
                            // The scanned quantity is capped at stock: with 5 on hand, a scan of 8
                            // gives 5 and a scan of 3 gives 3. A scan with no quantity (0) takes
                            // the full on-hand amount.
                            var qty = (qtyOnStock >= barcoderQty) ? barcoderQty : qtyOnStock;
                            scannedProdItem["Quantity"] = qty;
                        }
                        else
                        {
                            scannedProdItem["Quantity"] = qtyOnStock;
                        }
                    }
                    else
                    {
                        var translatedString = Translator.Translate("Not enough stock quantity for batch: {0}");
                        var erorMessage = String.Format(translatedString, batchNumber);
                        return ResponseTools.GetErrorResponse(erorMessage);
                    }
                }
            }
            else if (itemMngType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
            {
            }
            else
            {
                // Non-batch items follow the same capping rule, using item on-hand quantity and
                // setting no batch fields. With no warehouse the item is returned unchanged.
                if (!String.IsNullOrEmpty(whsCode))
                {
                    var qtyOnStock = Connection.ItemOnHandQuantityForWhs(trans, itemCode, whsCode);
                    if (qtyOnStock > 0)
                    {
                        scannedProdItem["ShowQty"] = true;

                        if (barcoderQty > 0)
                        {
                            var qty = (qtyOnStock >= barcoderQty) ? barcoderQty : qtyOnStock;
                            scannedProdItem["Quantity"] = qty;
                        }
                        else
                        {
                            scannedProdItem["Quantity"] = qtyOnStock;
                        }
                    }
                    else
                    {
                        var translatedString = Translator.Translate("Not enough stock quantity for batch: {0}");
                        var erorMessage = String.Format(translatedString, batchNumber);
                        return ResponseTools.GetErrorResponse(erorMessage);
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Returns 204 when the check passes or is switched off by configuration. A quantity over
        /// plan throws instead of returning a response.
        /// </summary>
        [HttpPut]
        [Route("api/production/receipt/validateqty")]
        public HttpResponseMessage ValidateBatchOnReceipt(BusinessItemPlaceholder items)
        {
            var result = new HttpResponseMessage(HttpStatusCode.NoContent);
            var prodHeader = items.BusinessItems[0];
            var receiptHeader = items.BusinessItems[1];
            if (CustomConfiguration.ReadBoolValue("ProductionReceiptDoNotAllowQtyMoreThanOnOrder"))
            {
                string itemCode = receiptHeader.Header["ItemCode"];
                var receiptQty = receiptHeader.Header.GetValue<double>("Quantity");
                // Takes the first line in the production header's first child collection whose
                // item code matches, ignoring case. If no line matches, the check is skipped.
                var prodOrder = prodHeader.Childs[0].Properties.FirstOrDefault(l => l["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                if (prodOrder != null)
                {
                    var receiptOrderQty = prodOrder.GetValue<double>("Quantity");
                    // Adds the line's current quantity to the receipt quantity and compares the
                    // sum as decimals with the planned quantity. With 10 planned and 7 already on
                    // the line, a receipt of 4 (11) throws, while 3 (exactly 10) passes.
                    if ((decimal)(receiptOrderQty + receiptQty) > (decimal)prodOrder.GetValue<double>("PlannedQty"))
                    {
                        throw new Exception(Translator.Translate("Quantity cannot be greater than planned"));
                    }
                }
            }
            return result;
        }

        [HttpPut]
        [Route("api/productionorders/setEditLineQty", Name = "setEditLineQty")]
        public HttpResponseMessage SetEditLineQty(BusinessItemPlaceholder value, int subLineNum)
        {
            var prodHeader = value.BusinessItems[0];
            var receiptHeader = value.BusinessItems[1];

            // Matches the production line by WMSLineNum, then picks its sub-line whose LineId
            // equals subLineNum.
            var sublinesItem = prodHeader.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == receiptHeader["WMSLineNum"]).SubLines.FirstOrDefault(prp => prp["LineId"] == subLineNum);

            if (sublinesItem == null) return ResponseTools.GetErrorResponse(Translator.Translate(@"Quantity must be greater than zero"));

            double qty = 0;
            // For Type "None" without bins, the quantity is the sum of all sub-lines of that line,
            // so sub-lines of 2 and 3 give 5. Otherwise it is the chosen sub-line's own quantity.
            if (receiptHeader.Header.GetValue<string>("Type").Equals("None", StringComparison.InvariantCultureIgnoreCase) && !receiptHeader.Header.GetValue<bool>("BinEnabled"))
                qty = prodHeader.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == receiptHeader["WMSLineNum"]).SubLines.Sum(prp => prp.GetValue<double>("Quantity"));
            else
                qty = sublinesItem["Quantity"];

            receiptHeader.Header["Quantity"] = qty;
            // A sub-line without a catch-weight value contributes 1.
            receiptHeader.Header["QuantityCatchWeight"] = BusinessItemExtensions.GetValue<int>(sublinesItem, "QuantityCatchWeight", 1);
            // EditQty and SubLineNum mark the returned header as editing this specific sub-line.
            receiptHeader.Header["EditQty"] = true;
            receiptHeader.Header["SubLineNum"] = subLineNum;
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            result.Content = new ObjectContent<BusinessItem>(receiptHeader, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return result;
        }

    }
}
