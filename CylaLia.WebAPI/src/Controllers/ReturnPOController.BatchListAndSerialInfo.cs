/*
 * Serves two PUT scanner endpoints that turn a scanned barcode into a batch or serial number for
 * the line item in BusinessItems[1], with BusinessItems[0] as its header. Each endpoint checks the
 * value through a custom query, works out the stock still available in the bin or the warehouse,
 * and fills the line's DistNumber, StockQuantity and Quantity fields. It then returns the line as
 * JSON. Any failed check throws an exception with a translated message, so the request returns no
 * item.
 */
using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.BatchManager;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Barcode.Decoder;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnPOController : CylaLia.Base.BaseController
    {
        #region Scanners
        [HttpPut]
        [Route("api/ReturnPO/Scanner/BatchList")]
        [SupportedScanningSegments("BatchNumber")]
        public HttpResponseMessage ScannnerBatchList(ScannerPlaceholder scannerData)
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);

            // The decoder is picked per request from the scan data, the connection token and the
            // HANA flag, rather than always using the controller's default decoder.
            var decoder = BarcoderSelector.SelectBarcoder(this.Decoder, scannerData, Connection.Token, Connection.IsHana);
            var connection = Connection;

            var header = scannerData.PlaceHolder.BusinessItems[0];
            var businessItem = scannerData.PlaceHolder.BusinessItems[1];
            var trans = header.GetTransactionWMS();
            // Which query validates the batch depends on whether PF is installed on the
            // connection.
            var queryType = connection.IsPFInstalled ? QueryTypeEnum.ReturnPOInBatches : QueryTypeEnum.ReturnPOInBatchesNoPF;
            string itemCode = businessItem["ItemCode"];
            string cardCode = businessItem["CardCode"];
            int binAbs = businessItem["BinAbsEntry"];
            var distNumber = ""; double availableQuantity = 0;
            // A batch application identifier in the decoded barcode wins. The raw scanner value is
            // used only if the connection recognizes it as a batch number. Otherwise distNumber
            // stays empty and is passed to validation as is.
            decoder.Parse(scannerData.ScannerData.RawData);
            if (decoder.HasValue(SupportedApplicationIdentifier.Batch))
                distNumber = decoder.GetBatch();
            else if (connection.IsBatchNumber(scannerData.ScannerData.ScannerValue))
                distNumber = scannerData.ScannerData.ScannerValue;




            // Both values are stored on businessItem before validation, and businessItem is one of
            // the arguments to ValidScannerValue.
            businessItem["WMSSettingQueueByBatch"] = BatchTools.Manager.GetOrderByQueryBatchQueue(connection, itemCode, "T0");
            businessItem["StatusBatchForTransaction"] = BatchManager.Manager.BatchQuery.PreparingQueryShowBatchWithStatus(connection, TransactionWMS.Issue, "T0");
            if (!CustomQueryManager.Manager.ValidScannerValue(distNumber, connection, Request, TransactionWMS.Issue
                , queryType, header, businessItem, null, businessItem.UserFields, false))
            {
                throw new Exception(Translator.Translate("Incorrect BatchNumber"));
            }
            // Child rows already holding this batch (ignoring case) in the same bin are summed, so
            // quantities already assigned are not offered twice. For example, if 10 are on hand
            // and existing rows hold 3 and 2, then 5 are available.
            var batches = businessItem.Childs[0].Properties.Where(bt => bt.Properties.GetValue<string>("DistNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase) && bt["BinAbs"] == binAbs);
            var transQty = batches.Sum(prp => (double)prp.Properties["Quantity"]);
            // The BinEnabled flag chooses a bin-level count or a warehouse-level count. The
            // warehouse code comes from the line's header, not from the line.
            if (businessItem["BinEnabled"])
                availableQuantity = connection.BatchOnHandQuantityForBin(trans, distNumber, itemCode, binAbs)
                                   - transQty;
            else
                availableQuantity = connection.BatchOnHandQuantityForWhs(trans, distNumber, itemCode, businessItem.Header.GetValue<string>("WhsCode"))
                                   - transQty;



            // Zero or negative availability is rejected, which covers the case where earlier rows
            // already used up the stock.
            if (availableQuantity <= 0)
                throw new Exception(Translator.Translate("Not enough stock quantity"));

            businessItem["DistNumber"] = distNumber;
            businessItem["StockQuantity"] = availableQuantity;

            // Quantity comes from the configuration flag if set (all available stock). Otherwise
            // it is the decoded quantity capped at stock; for example, stock 5 with a decoded 8
            // gives 5. Otherwise it is 0.
            if (CustomConfiguration.ReadBoolValue("CommonSetAvailableQuantityInWorkflowQuantity"))
                businessItem["Quantity"] = businessItem["StockQuantity"];
            else if (decoder.GetQuantity() > 0)
                businessItem["Quantity"] = businessItem["StockQuantity"] < decoder.GetQuantity() ? businessItem["StockQuantity"] : decoder.GetQuantity();
            else
                businessItem["Quantity"] = 0;


            result.Content = new ObjectContent<BusinessItem>(businessItem, new JsonMediaTypeFormatter());
            return result;
        }

        [HttpPut]
        [Route("api/ReturnPO/Scanner/SerialInfo")]
        [SupportedScanningSegments("SerialNumber")]
        public HttpResponseMessage ScannnerSerialInfo(ScannerPlaceholder scannerData)
        {
            // Passing a null decoder makes the private overload fall back to the controller's
            // Decoder.
            return ScannnerSerialInfo(scannerData, null);
        }
        private HttpResponseMessage ScannnerSerialInfo(ScannerPlaceholder scannerData, BarcodeDecoder preferredDecoder)
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            var decoder = preferredDecoder == null ? this.Decoder : preferredDecoder;
            var connection = Connection;
            var header = scannerData.PlaceHolder.BusinessItems[0];
            var businessItem = scannerData.PlaceHolder.BusinessItems[1];

            var transWMS = (TransactionWMS)header["TransactionWMS"];
            string itemCode = businessItem["ItemCode"];
            string cardCode = businessItem["CardCode"];
            string whsCode = businessItem["WhsCode"];
            string serialNumber = "";
            var binAbs = 0; double availableQuantity = 0;
            decoder.Parse(scannerData.ScannerData.RawData);
            // Unlike the batch scan, the raw scanner value is taken as the serial without any
            // further check whenever no serial identifier is decoded.
            if (decoder.HasValue(SupportedApplicationIdentifier.SerialNumber))
                serialNumber = decoder.GetValue(SupportedApplicationIdentifier.SerialNumber);
            else
                serialNumber = scannerData.ScannerData.ScannerValue;

            if (!CustomQueryManager.Manager.ValidScannerValue(serialNumber, connection, Request, TransactionWMS.Issue
                , QueryTypeEnum.ReturnPOInSerials, header, businessItem, null, businessItem.UserFields, false))
            {
                throw new Exception(Translator.Translate("Incorrect Serial Number"));
            }
            // Matching here ignores case and, unlike the batch scan, does not filter by bin.
            var serial = businessItem.Childs[0].Properties.Where(prp => prp.Properties.GetValue<string>("DistNumber").Equals(serialNumber, StringComparison.InvariantCultureIgnoreCase));

            if (businessItem["BinEnabled"])
            {
                // With bins enabled, the bin is looked up from the serial itself and also written
                // back to the line's BinAbsEntry.
                binAbs = businessItem["BinAbsEntry"] = (int)connection.GetBinAbsSerialNumber(itemCode, serialNumber, whsCode);
                availableQuantity = Base.Tools.ItemQuantityTools.ManageSerial.Manager.GetRealAvailableQtyForSerialAndBin(connection, itemCode, serialNumber, binAbs, true);
            }
            else
                availableQuantity = Base.Tools.ItemQuantityTools.ManageSerial.Manager.GetRealAvailableQtyForSerialAndWhs(connection, itemCode, serialNumber
              , businessItem.Header.GetValue<string>("WhsCode"), true);

            if (availableQuantity <= 0)
                throw new Exception(Translator.Translate("Not enough stock quantity"));

            // Exactly one existing row for this serial sends the scan to SetEditLineQty with that
            // row's LineId. No match, or several matches, takes the add path instead.
            if (serial.Count() == 1)
                return SetEditLineQty(businessItem, serial.First().Properties["LineId"], decoder, scannerData.ScannerData.RawDataString);
            else
            {
                DoAddSerial(businessItem);
                businessItem["DistNumber"] = serialNumber;
                // A serial always counts as one unit, so stock and quantity are both set to 1
                // after DoAddSerial runs.
                businessItem["StockQuantity"] = 1;
                businessItem["Quantity"] = 1;
                result.Content = new ObjectContent<BusinessItem>(businessItem, new JsonMediaTypeFormatter());
                return result;
            }
        }
        #endregion
    }
}
