/*
 * Handles goods-issue pick scans for batch and serial numbers, working on a two-item placeholder
 * of a document header and the line being picked. batchScan decodes the scan, checks that the
 * batch exists and has positive stock for the line's item and warehouse, runs the custom-query and
 * batch-queue checks, and picks the bin itself when only one stock row matches. SerialScan decodes
 * a serial, validates it, checks available quantity and earlier picks, then hands both items to
 * ProcessItemWorkflow. HandleGS1 applies a GS1 quantity and batch to a line, and
 * setbatchandlocation applies a chosen batch and bin. Every value put into inline SQL first passes
 * through EscapeSqlValue.
 */
using CylaLia.Barcode.Decoder;
using System;
using CylaLia.Base.BatchManager;
using CylaLia.Base.CustomQuery;
using System.Collections.Generic;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Batches;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;

using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools;

using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WMS.API.Services.Barcoder;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsIssueController : CylaLia.Base.BaseController
    {
        [HttpPut]
        [Route("api/goodsissue/pickbatchscan")]
        [SupportedScanningSegments("BatchNumber")]
        public HttpResponseMessage batchScan([FromBody] ScannerPlaceholder scannerData, string scannerValue = "",
            bool ignoreQuestion = false)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = Request.GetWMSConnection();

            // The placeholder must hold at least two items: index 0 is used as the document header
            // and index 1 as the line being picked.
            var mainObject = scannerData.PlaceHolder.BusinessItems[0];
            var detailObject = scannerData.PlaceHolder.BusinessItems[1];
            var barcoder = this.Decoder.SelectBarcoder(scannerData, this.Connection.Token, this.Connection.IsHana);

            // The query-string scannerValue is overwritten here, so the value from the request
            // body is the one that gets decoded.
            scannerValue = scannerData.ScannerData.ScannerValue;
            var result = barcoder.Parse(scannerValue);
            var batch = "";
            // A GS1 batch identifier wins; otherwise the whole raw scan is taken as the batch, so
            // a plain scan "B123" gives batch "B123".
            if (barcoder.HasValue(SupportedApplicationIdentifier.Batch))
                batch = barcoder.GetBatch();
            else
                batch = barcoder.RawData;

            if (connection.IsBatchNumber(batch) == false)
            {
                return ResponseTools.GetErrorResponse("Batch doesn't exist");
            }

            if (!string.IsNullOrEmpty(batch))
                detailObject["DistNumber"] = batch;

            string whsCode = detailObject["WhsCode"];
            string itemCode = detailObject["ItemCode"];

            var binEnabled = connection.BinEnabled(whsCode);

            // With bins, cnt is the number of bin stock rows holding this batch with positive
            // on-hand quantity; without bins, it counts warehouse batch rows with positive
            // quantity. Later, cnt greater than 1 decides whether the client must choose a bin.
            var cnt = 0;
            if (binEnabled)
                cnt = connection.ExecuteScalar<int>($@"SELECT COUNT(*) FROM ""OBIN"" T0 INNER JOIN ""OBBQ"" T1 ON T0.""AbsEntry"" = T1.""BinAbs"" INNER JOIN ""OBTN"" T2 ON T2.""AbsEntry"" = T1.""SnBMDAbs"" WHERE T1.""WhsCode"" = N'{EscapeSqlValue(whsCode)}' AND T1.""ItemCode"" = N'{EscapeSqlValue(itemCode)}'  AND  T1.""OnHandQty"" > 0 AND T2.""DistNumber"" = N'{EscapeSqlValue(batch)}'");
            else
                cnt = connection.ExecuteScalar<int>($@"SELECT COUNT(*) FROM ""OBTN"" T0 INNER JOIN ""OBTQ"" T1 ON T0.""AbsEntry"" = T1.""MdAbsEntry"" WHERE T1.""ItemCode"" = N'{EscapeSqlValue(itemCode)}' AND T1.""WhsCode"" = N'{EscapeSqlValue(whsCode)}' AND T1.""Quantity"" > 0 AND T0.""DistNumber"" = N'{EscapeSqlValue(batch)}'");

            // Zero rows means the batch exists but has no stock for this item in this warehouse.
            if (cnt == 0)
            {
                string message = string.Format(this.Translator.Translate("There is no such batch '{0}' on warehouse '{1}' for item '{2}'"), batch, whsCode, itemCode);
                return ResponseTools.GetErrorResponse(message);
            }

            var Q = Tools.ControllerTools.Common.Manager.SelectStockQtyForBatch(connection, detailObject, mainObject);
            QueryTypeEnum queryType;


            // The PF variant of the custom query type is used whenever the connection reports PF
            // installed.
            queryType = (connection.IsPFInstalled)
                ? QueryTypeEnum.GoodsIssueBatchWithDetailIsPF
                : QueryTypeEnum.GoodsIssueBatchWithDetail;

            // These values are stored on the line before ValidScannerValue, which receives
            // detailObject, and they are also returned to the client.
            detailObject["StatusBatchForTransaction"] =
                BatchManager.Manager.BatchQuery.PreparingQueryShowBatchWithStatus(
                    this.Connection, TransactionWMS.GoodsIssue);
            detailObject["WMSSettingQueueByBatch"] = BatchTools
                .Manager.GetOrderByQueryBatchQueue(connection, itemCode);

            // The header carries the bin under either "BinAbsEntry", matched case-insensitively,
            // or "BinAbs"; it is copied to the line's BinAbsEntry and may be replaced below.
            int binAbsentry =
                detailObject.Header.Exists(prp => prp.Name.Equals(@"BinAbsEntry", StringComparison.InvariantCultureIgnoreCase)) ? detailObject.Header["BinAbsEntry"] : detailObject.Header["BinAbs"];
            detailObject["BinAbsEntry"] = binAbsentry;

            // Unlike the other checks, a failed custom validation throws instead of returning an
            // error response.
            if (!CustomQueryManager.Manager.ValidScannerValue(batch, connection, Request,
                TransactionWMS.GoodsIssue, queryType, mainObject,
                detailObject, userFields: detailObject.UserFields))
                throw new Exception(this.Translator.Translate("Incorrect BatchNumber"));

            // ignoreQuestion is passed through; when the check reports a message, that response is
            // returned unchanged and no bin is chosen.
            var messageBatchStatus = BatchManager.Manager.CheckBatchQueue(this.Connection,
                mainObject,
                null,
                TransactionWMS.GoodsIssue, itemCode, batch, ignoreQuestion,
                whsCode);

            if (messageBatchStatus.StatusReturnMessage)
                return messageBatchStatus.MessageReturn;
            if (binEnabled)
            {
                // More than one stock row leaves the bin choice to the client. Otherwise exactly
                // one row exists, because zero was rejected above, so the same filters select that
                // bin's AbsEntry.
                if (cnt > 1)
                {
                    detailObject["ShowBinSelection"] = true;
                }
                else
                {
                    var binAbsEntry = connection.ExecuteScalar<int>($@"SELECT T0.""AbsEntry"" FROM ""OBIN"" T0 INNER JOIN ""OBBQ"" T1 ON T0.""AbsEntry"" = T1.""BinAbs"" INNER JOIN ""OBTN"" T2 ON T2.""AbsEntry"" = T1.""SnBMDAbs"" WHERE T1.""WhsCode"" = N'{EscapeSqlValue(whsCode)}' AND T1.""ItemCode"" = N'{EscapeSqlValue(itemCode)}'  AND  T1.""OnHandQty"" > 0 AND T2.""DistNumber"" = N'{EscapeSqlValue(batch)}'");

                    detailObject["BinAbsEntry"] = binAbsEntry;
                    detailObject["ShowBinSelection"] = false;
                }
            }
            
            // The updated line, not the header, is returned as JSON.
            response.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(detailObject, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        [HttpPut]
        [Route("api/goodsissue/PickSerialScan")]
        [SupportedScanningSegments("SerialNumber")]
        public HttpResponseMessage SerialScan([FromBody] ScannerPlaceholder scannerData)
        {
            var barcoder = this.Decoder.SelectBarcoder(scannerData, this.Connection.Token, this.Connection.IsHana);

            // This endpoint uses the controller's Connection, where batchScan uses
            // Request.GetWMSConnection.
            var connection = this.Connection;

            Model.BusinessItem.BusinessItem mainObject = scannerData.PlaceHolder.BusinessItems[0];
            Model.BusinessItem.BusinessItem detailObject = scannerData.PlaceHolder.BusinessItems[1];
            var transType = mainObject.GetTransactionWMS();

            // The raw scan is parsed; if it yields no serial, the scanner value is used as the
            // serial itself.
            var result = barcoder.Parse(scannerData.ScannerData.RawData);
            string serial = "";
            double availableQty = 0.0;
            string whsCode = detailObject["WhsCode"];
            string itemCode = detailObject["ItemCode"];
            // binAbs is only used when the warehouse is bin-enabled.
            int binAbs = detailObject["BinAbsEntry"];
            serial = barcoder.GetSerial();
            if (string.IsNullOrEmpty(serial))
                serial = scannerData.ScannerData.ScannerValue;
            QueryTypeEnum queryType =
                (connection.IsPFInstalled) ? QueryTypeEnum.GoodsIssueSerialWithDetailIsPF : QueryTypeEnum.GoodsIssueSerialWithDetail;

            // IncludePickAlloc is the negation of the PF pick-order display setting for this
            // transaction type, and both values are set before validation reads detailObject.
            detailObject["IncludePickAlloc"] =
                !BatchExtensions.DisplayBatchAllocatedFromPFPickOrderQuery(connection, transType);
            detailObject["SerialAllocQty"] = CylaLia.Base.Tools.SerialTools.GetAllocValueSQL(transType, connection);

                    if (!CustomQueryManager.Manager.ValidScannerValue(serial, connection, Request,
                TransactionWMS.GoodsIssue, queryType, mainObject,
                detailObject, userFields: detailObject.UserFields))
                return ResponseTools.GetErrorResponse(this.Translator.Translate("Incorrect Serial Number"));

            // Availability is measured per bin when the warehouse uses bins, else per warehouse;
            // zero or negative is rejected.
            if (connection.BinEnabled(whsCode))
                availableQty =
                    ItemQuantityTools.ManageSerial.Manager.GetRealAvailableQtyForSerialAndBin(connection, itemCode,
                        serial, binAbs);
            else
                availableQty =
                    ItemQuantityTools.ManageSerial.Manager.GetRealAvailableQtyForSerialAndWhs(connection, itemCode,
                        serial, whsCode);
            
                if (availableQty <= 0)
                return ResponseTools.GetErrorResponse(this.Translator.Translate("Not enough stock quantity"));

            // A serial counts as already picked if any subline of any property of the header's
            // first child has the same DistNumber, compared exactly with string Equals.
            if (mainObject.Childs[0].Properties.Any(p=>p.SubLines.Any(sl=>sl.Properties.GetValue<string>("DistNumber").Equals(serial))))
                return ResponseTools.GetErrorResponse(this.Translator.Translate("This Serial already picked"));

            detailObject["DistNumber"] = serial;
            // Header then line, the order ProcessItemWorkflow receives, and its response is
            // returned directly.
            var placeholder = new BusinessItemPlaceholder();
            placeholder.BusinessItems = new List<Model.BusinessItem.BusinessItem>() {mainObject, detailObject};

           return ProcessItemWorkflow(placeholder);
        }


            /// <summary>
            /// Changes value in place and returns either a translated error message or "OK"; a null
            /// preferredDecoder falls back to the controller's Decoder.
            /// </summary>
            private string HandleGS1(Model.BusinessItem.BusinessItem value, string scannerValue, BarcodeDecoder preferredDecoder)
            {
                BarcodeDecoder decoder = preferredDecoder == null ? this.Decoder : preferredDecoder;
                var result = decoder.Parse(scannerValue);

                double gs1Quantity = decoder.GetQuantity();

                // With GoodsIssueForceManualQuantity on, the GS1 quantity is zeroed, so a scanned
                // quantity of 5 leaves the line's Quantity untouched.
                var forcemanualquantity = this.CustomConfiguration.ReadBoolValue("GoodsIssueForceManualQuantity");

                if (forcemanualquantity)
                    gs1Quantity = 0;

                if (gs1Quantity > 0)
                {
                    value["Quantity"] = gs1Quantity;
                }

                var batch = "";

                // The stock and bin lookup runs only for a GS1 batch in a bin-enabled warehouse;
                // in other cases no stock check is made here.
                if (decoder.HasValue(SupportedApplicationIdentifier.Batch))
                {
                    batch = decoder.GetBatch();
                    var wmsConnection = Request.GetWMSConnection();

                    string whsCode = value["WhsCode"];
                    string itemCode = value["ItemCode"];

                    if (wmsConnection.BinEnabled(whsCode))
                    {
                        var cnt = wmsConnection.ExecuteScalar<int>($@"SELECT COUNT(*) FROM ""OBIN"" T0 INNER JOIN ""OBBQ"" T1 ON T0.""AbsEntry"" = T1.""BinAbs"" INNER JOIN ""OBTN"" T2 ON T2.""AbsEntry"" = T1.""SnBMDAbs"" WHERE T1.""WhsCode"" = N'{EscapeSqlValue(whsCode)}' AND T1.""ItemCode"" = N'{EscapeSqlValue(itemCode)}'  AND  T1.""OnHandQty"" > 0 AND T2.""DistNumber"" = N'{EscapeSqlValue(batch)}'");

                        if(cnt == 0)
                        {
                            return string.Format(this.Translator.Translate("There is no such batch '{0}' on warehouse '{1}' for item '{2}'"), batch, whsCode, itemCode);
                        }

                        // Same rule as batchScan: several bins need a client choice; a single row
                        // is assigned directly.
                        if (cnt > 1)
                        {
                            value["ShowBinSelection"] = true;
                        }
                        else
                        {

                            var binAbsEntry = wmsConnection.ExecuteScalar<int>($@"SELECT T0.""AbsEntry"" FROM ""OBIN"" T0 INNER JOIN ""OBBQ"" T1 ON T0.""AbsEntry"" = T1.""BinAbs"" INNER JOIN ""OBTN"" T2 ON T2.""AbsEntry"" = T1.""SnBMDAbs"" WHERE T1.""WhsCode"" = N'{EscapeSqlValue(whsCode)}' AND T1.""ItemCode"" = N'{EscapeSqlValue(itemCode)}'  AND  T1.""OnHandQty"" > 0 AND T2.""DistNumber"" = N'{EscapeSqlValue(batch)}'");

                            value["BinAbsEntry"] = binAbsEntry;
                            value["ShowBinSelection"] = false;
                        }
                    }

                }
            
                // A line keeps its previous DistNumber when the scan carried no batch.
                if(!string.IsNullOrEmpty(batch))
                value["DistNumber"] = batch;
            
                return "OK";
            }

        [HttpPut]
        [Route("api/goodsissue/setbatchandlocation")]
        public HttpResponseMessage setbatchandlocation(BusinessItemPlaceholder bi, string batch = "",
            string location = "",
            bool ignoreQuestion = false)
        {
            // Here index 0 goes to CheckBatchQueue and index 1 supplies WhsCode and ItemCode and
            // is the item returned, the reverse of the scan endpoints.
            var detailObject = bi.BusinessItems[0];
            var mainObject = bi.BusinessItems[1];

            var connection = Request.GetWMSConnection();


            string whsCode = mainObject["WhsCode"];
            string itemCode = mainObject["ItemCode"];
            
            var binEnabled = connection.BinEnabled(whsCode);

            // The location is passed to the queue check along with the batch, so the check can
            // consider the chosen bin.
            var messageBatchStatus = BatchManager.Manager.CheckBatchQueue(this.Connection,
                detailObject,
                null,
                TransactionWMS.GoodsIssue, itemCode, batch, ignoreQuestion,
                whsCode,location);

            if (messageBatchStatus.StatusReturnMessage)
                return messageBatchStatus.MessageReturn;
            // In a bin-enabled warehouse the location code is resolved to a bin AbsEntry and
            // selection is turned off; otherwise the line is returned without changes from this
            // method.
            if (binEnabled)
            {
                mainObject["FromBinEnabled"] = true;
                mainObject["BinAbsEntry"] = connection.BinAbsEntry(location, whsCode);
                mainObject["ShowBinSelection"] = false;
               
            }

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(mainObject, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside an N'...' literal, for example AB'C
        /// becomes AB''C; null stays null.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
