/*
 * Handles barcode scans of batch and serial numbers on a return document line. Each batch handler
 * takes the header and line business items from positions 0 and 1 of the placeholder and parses
 * the raw scan. It takes the batch number from a decoded batch segment, or else from the plain
 * scanned value when the connection recognises it as a batch, and checks it with the custom query
 * manager before changing the line. It then works out how much of that batch is still on hand
 * beyond what the line's batch rows already hold, and returns the updated line item as JSON. The
 * serial endpoint picks a decoder and passes it to an overload that takes one.
 */
using System;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Base.CustomQuery;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Collections;
using System.Text;
using CylaLia.Base;
using CylaLia.Base.Tools;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.Core2;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.Tools.Documents;
using CylaLia.Tools.CustomQuery.Configuration;
using System.Web.Http.ModelBinding;
using CylaLia.WMS.API.Services.Barcoder;
using CylaLia.WMS.API.Attributes.Barcoder;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnController : CylaLia.Base.BaseController
    {
        #region Return

        #region Barcodes

        /// <summary>
        /// scannerAdditionalInfo controls the flow: empty means a first scan that may need a row
        /// choice, "AddNew" skips the choice and adds a new batch row, and any other value is read
        /// as the LineId of an existing batch row to edit.
        /// </summary>
        private HttpResponseMessage ScannnerBatchInfo(ScannerPlaceholder scannerData, BarcodeDecoder preferredDecoder, string scannerAdditionalInfo = "")
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // Uses the controller's Decoder when the caller passes no decoder.
            var decoder = preferredDecoder == null ? Decoder : preferredDecoder;

            var conn = Connection;
            var headerBI = scannerData.PlaceHolder.BusinessItems[0];
            var lineBI = scannerData.PlaceHolder.BusinessItems[1];
            TransactionWMS transaction = (TransactionWMS)headerBI["TransactionWMS"];
            // Stays empty when the scan is not recognised as a batch, and the empty value then
            // goes to ValidScannerValue.
            string distNumber = "";
            string itemCode = lineBI["ItemCode"];
            string whsCode = lineBI["WhsCode"];
            decoder.Parse(scannerData.ScannerData.RawData);
            if (decoder.HasValue(SupportedApplicationIdentifier.BatchNumber))
                distNumber = decoder.GetBatch();
            else if (conn.IsBatchNumber(scannerData.ScannerData.ScannerValue))
                distNumber = scannerData.ScannerData.ScannerValue;

            
            // The batch queue ordering is written to the header before ValidScannerValue is called
            // with that same header.
            headerBI["WMSSettingQueueByBatch"] = BatchTools.Manager.GetOrderByQueryBatchQueue(conn, itemCode, "T2");

            if (!CustomQueryManager.Manager.ValidScannerValue(distNumber, conn, Request,
                TransactionWMS.Return,
                QueryTypeEnum.OqbiScanBatch, headerBI, lineBI,
                null, lineBI.UserFields, false))
                throw new Exception(Translator.Translate(@"Incorrect BatchNumber"));

            // With bin management on and no bin stored yet, the bin comes from the scanned bin or
            // warehouse code and is saved on the line header, so later scans reuse it.
            bool binEnabled = lineBI.Header.GetValue<bool>("BinEnabled");
            int binAbsEntry = lineBI.Header.GetValue<int>("BinAbsEntry");
            if (binEnabled && binAbsEntry == 0)
            {
                string binCode = decoder.GetBinOrWhsCode();
                binAbsEntry = conn.BinAbsEntry(binCode, whsCode);
                lineBI.Header["BinAbsEntry"]= binAbsEntry;
            }
            // Batch rows match case-insensitively, so "lot1" matches "LOT1", and when a bin is
            // known the rows must also be in that bin.
            IEnumerable<SubBusinessItemContainer> batches = (binEnabled && binAbsEntry != 0)
                ? lineBI.Childs[0].Properties.Where(buq => buq.Properties.GetValue<string>("DistNumber").Equals(distNumber, System.StringComparison.InvariantCultureIgnoreCase) && (binEnabled && buq.Properties.GetValue<int>("BinAbsEntry") == binAbsEntry))
                : lineBI.Childs[0].Properties.Where(buq => buq.Properties.GetValue<string>("DistNumber").Equals(distNumber, System.StringComparison.InvariantCultureIgnoreCase));
            // On a first scan, one matching row with open quantity goes straight to quantity
            // editing. One row with zero open quantity, or several rows, returns a LineId choice.
            // No match falls through to adding a new row.
            if (string.IsNullOrEmpty(scannerAdditionalInfo))
            {
                bool multipleLinesZero = false;
                if (batches.Count() == 1)
                {
                    if (batches.First().Properties["OpenQuantity"] == 0)
                        multipleLinesZero = true;
                    else
                        return SetEditLineQty(lineBI, batches.First().Properties["LineId"]);
                }
                if ((batches.Count() > 1) | multipleLinesZero)
                    return ResponseTools.GetOptionsSelectLineBatchToEditResponse("LineId", batches, Translator);
            }
            else if (!scannerAdditionalInfo.Equals("AddNew"))
            {
                // int.Parse throws FormatException when the value is not a number.
                int previousLine = int.Parse(scannerAdditionalInfo);
                return SetEditLineQty(lineBI, previousLine);
            }


            string cardCode = lineBI["CardCode"];
            // PreviousQuantity sums only the matched rows, which may be limited to one bin, while
            // the stock figure below subtracts every row of the batch in any bin. For example, on
            // hand 10 with rows holding 3 and 4 gives a stock of 3.
            var totalQuantityInWorkflow = batches.Sum(prp => (double)prp.Properties["Quantity"]);
            var stockQuantity = (double)conn.ReturnAvailableBatchOnHandQTy(itemCode, cardCode, distNumber) - lineBI.Childs[0].Properties.Where(buq => buq.Properties.GetValue<string>("DistNumber").Equals(distNumber, System.StringComparison.InvariantCultureIgnoreCase)).Sum(prp => (double)prp.Properties["Quantity"]);

            // A batch whose rows already use up its on-hand quantity is rejected before any row is
            // added.
            if (stockQuantity <= 0)
                throw new Exception(Translator.Translate(@"Not enough stock quantity"));
                
            DoAddBatch(lineBI);

            lineBI["DistNumber"] = distNumber;
            lineBI["ShowBatchQueue"] = false;
            lineBI["StockQuantity"] = stockQuantity;
            lineBI["PreviousQuantity"] = totalQuantityInWorkflow;
            // With the configuration flag set, Quantity is the full remaining stock. Otherwise a
            // decoded quantity is capped at stock: stock 5 with decoded 8 gives 5, decoded 3 gives
            // 3, and with no decoded quantity it is 0.
            if (CustomConfiguration.ReadBoolValue("CommonSetAvailableQuantityInWorkflowQuantity"))
                lineBI["Quantity"] = lineBI["StockQuantity"];
            else if (decoder.GetQuantity() > 0)
                lineBI["Quantity"] = (stockQuantity < decoder.GetQuantity()) ? lineBI["StockQuantity"] : decoder.GetQuantity();
            else
                lineBI["Quantity"] = 0;
            response.Content = new ObjectContent<BusinessItem>(lineBI, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Runs the same decode and validation steps for the batch list, but does no bin handling,
        /// row selection or row adding, and does not set ShowBatchQueue or PreviousQuantity.
        /// </summary>
        [HttpPut]
        [RouteAttribute("api/Return/Scanner/BatchList")]
        [SupportedScanningSegmentsAttribute("BatchNumber")]
        public HttpResponseMessage ScannnerBatchList(ScannerPlaceholder scannerData)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // The decoder is picked per scan from the default Decoder, the scan data, the
            // connection token and the IsHana flag.
            var decoder =BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);

            var conn = Connection;
            var headerBI = scannerData.PlaceHolder.BusinessItems[0];
            var lineBI = scannerData.PlaceHolder.BusinessItems[1];
            TransactionWMS transaction = (TransactionWMS)headerBI["TransactionWMS"];
            string itemCode = lineBI["ItemCode"];
            string cardCode = lineBI["CardCode"];
            string distNumber = "";
            decoder.Parse(scannerData.ScannerData.RawData);
            if (decoder.HasValue(SupportedApplicationIdentifier.BatchNumber))
                distNumber = decoder.GetBatch();
            else if (conn.IsBatchNumber(scannerData.ScannerData.ScannerValue))
                distNumber = scannerData.ScannerData.ScannerValue;

            headerBI["WMSSettingQueueByBatch"] = BatchTools.Manager.GetOrderByQueryBatchQueue(conn, itemCode, "T2");
            if (!CustomQueryManager.Manager.ValidScannerValue(distNumber, conn, Request,
                TransactionWMS.Return,
                QueryTypeEnum.OqbiScanBatch, headerBI, lineBI,
                null, lineBI.UserFields, false))
                throw new Exception(Translator.Translate(@"Incorrect BatchNumber"));

            var batches = lineBI.Childs[0].Properties.Where(buq => buq.Properties.GetValue<string>("DistNumber").Equals(distNumber,System.StringComparison.InvariantCultureIgnoreCase));
            // Subtracts the quantities of all of the line's rows for this batch, so stock counts
            // only what is not yet on the line.
            var stockQuantity = (double)conn.ReturnAvailableBatchOnHandQTy(itemCode, cardCode, distNumber) - batches.Sum(prp => (double)prp.Properties["Quantity"]);

            if (stockQuantity <= 0)
                throw new Exception(Translator.Translate(@"Not enough stock quantity"));

            lineBI["DistNumber"] = distNumber;
            lineBI["StockQuantity"] = stockQuantity;
            // Quantity follows the same rules as in ScannnerBatchInfo: full stock when the flag is
            // set, otherwise the decoded quantity capped at stock, otherwise 0.
            if (CustomConfiguration.ReadBoolValue("CommonSetAvailableQuantityInWorkflowQuantity"))
                lineBI["Quantity"] = lineBI["StockQuantity"];
            else if (decoder.GetQuantity() > 0)
                lineBI["Quantity"] = (stockQuantity < decoder.GetQuantity()) ? lineBI["StockQuantity"] : decoder.GetQuantity();
            else
                lineBI["Quantity"] = 0;

            response.Content = new ObjectContent<BusinessItem>(lineBI, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut]
        [RouteAttribute("api/Return/Scanner/SerialInfo")]
        [SupportedScanningSegmentsAttribute("SerialNumber")]
        public HttpResponseMessage ScannnerSerialInfo(ScannerPlaceholder scannerData)
        {
            // The decoder is picked the same way as for batch lists, then the overload that takes
            // a decoder handles the serial scan.
            BarcodeDecoder decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            return ScannnerSerialInfo(scannerData, decoder);
        }

        #endregion
        #endregion
    }
}
