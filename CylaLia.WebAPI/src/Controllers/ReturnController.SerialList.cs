/*
 * Handles serial-number scans for returns. Each scan takes the second business item of the
 * placeholder as the line being filled and that line's first child list as the serials already
 * entered on it. The serial is read from the decoded barcode, or from the plain scanner value when
 * the barcode has no serial segment. The serial is then checked by the custom query manager and
 * against on-hand stock. The filled line goes back as JSON. Two further endpoints pass the
 * placeholder on to the workflow and refresh methods, and a helper appends a new line with the
 * next WMSLineNum.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Core.DI;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using System.Dynamic;
using CylaLia.Connection;
using CylaLia.WMS.API.Services.Barcoder;
using CylaLia.WMS.API.Attributes.Barcoder;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Handles a single serial scan. A serial already present exactly once on the line is
        /// passed to SetEditLineQty. Any other count adds a fresh serial with stock and quantity
        /// fixed at 1.
        /// </summary>
        HttpResponseMessage ScannnerSerialInfo(ScannerPlaceholder scannerData, BarcodeDecoder preferredDecoder)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            // A null preferredDecoder falls back to the controller's shared Decoder.
            BarcodeDecoder decoder = preferredDecoder == null ? Decoder : preferredDecoder;
            var conn = Connection;

            // The placeholder must carry at least two business items: index 0 is the main document
            // and index 1 is the line being received.
            BusinessItem mainBusinessItem = scannerData.PlaceHolder.BusinessItems[0];
            BusinessItem receiveCTRBusinessItem = scannerData.PlaceHolder.BusinessItems[1];

            var transaction = (TransactionWMS)mainBusinessItem["TransactionWMS"];
            var itemCode = (string)receiveCTRBusinessItem["ItemCode"];
            var cardCode = (string)receiveCTRBusinessItem["CardCode"];
            string serialNumber = "";


            // Parse must run before HasValue and GetValue, because both read what it extracted
            // from RawData.
            decoder.Parse(scannerData.ScannerData.RawData);
            if (decoder.HasValue(SupportedApplicationIdentifier.SerialNumber))
                serialNumber = decoder.GetValue(SupportedApplicationIdentifier.SerialNumber);
            else
                serialNumber = scannerData.ScannerData.ScannerValue;

            // The serial is validated as an AddRecord on a Return transaction, so any custom query
            // configured for that case can reject it before stock is looked up.
            var searchPattern = CylaLia.Base.CustomQuery.CustomQueryManager.Manager.ValidScannerValue(serialNumber, conn, Request, TransactionWMS.Return, QueryTypeEnum.AddRecord, mainBusinessItem, receiveCTRBusinessItem, null, receiveCTRBusinessItem.UserFields, false);

            if (!searchPattern)
                throw new Exception(Translator.Translate("Incorrect Serial Number"));
            // Matching ignores case, so "sn01" and "SN01" count as the same serial.
            var existingSerials = receiveCTRBusinessItem.Childs[0].Properties.Where(bt => bt.Properties.GetValue<string>("DistNumber").Equals(serialNumber, StringComparison.InvariantCultureIgnoreCase));

            var stockQty = conn.ReturnAvailableSerialOnHandQTy(itemCode, cardCode, serialNumber);

            if (stockQty <= 0)
                throw new Exception(Translator.Translate("Not enough stock quantity"));

            // Only an exact count of one takes the edit path. Zero matches, and also two or more,
            // fall through to adding a new serial.
            if (existingSerials.Count() == 1)
            {
                return SetEditLineQty(receiveCTRBusinessItem, existingSerials.First().Properties["LineId"]);

            }
            else
            {
                // DoAddSerial runs before the fields are set, so the values written below are what
                // go into the response.
                DoAddSerial(receiveCTRBusinessItem);

                receiveCTRBusinessItem["DistNumber"] = serialNumber;
                receiveCTRBusinessItem["StockQuantity"] = 1;
                receiveCTRBusinessItem["Quantity"] = 1;

                response.Content = new ObjectContent<BusinessItem>(receiveCTRBusinessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            }
            return response;
        }


        /// <summary>
        /// Unlike ScannnerSerialInfo, this endpoint subtracts quantities already on the line from
        /// stock and takes the quantity from the barcode or from configuration.
        /// </summary>
        [HttpPut]
        [Route("api/Return/Scanner/SerialList")]
        [SupportedScanningSegments("SerialNumber")]
        public HttpResponseMessage ScannnerSerialList(ScannerPlaceholder scannerData)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            // The decoder is chosen per request from the scan data and the connection's token and
            // database kind, rather than always using the shared Decoder.
            BarcodeDecoder decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var conn = Connection;




            BusinessItem mainBusinessItem = scannerData.PlaceHolder.BusinessItems[0];
            BusinessItem receiveCTRBusinessItem = scannerData.PlaceHolder.BusinessItems[1];

            var transaction = (TransactionWMS)mainBusinessItem["TransactionWMS"];
            var itemCode = (string)receiveCTRBusinessItem["ItemCode"];
            var cardCode = (string)receiveCTRBusinessItem["CardCode"];
            string serialNumber = "";

            decoder.Parse(scannerData.ScannerData.RawData);
            if (decoder.HasValue(SupportedApplicationIdentifier.SerialNumber))
                serialNumber = decoder.GetValue(SupportedApplicationIdentifier.SerialNumber);
            else
                serialNumber = scannerData.ScannerData.ScannerValue;

            var searchPattern = CylaLia.Base.CustomQuery.CustomQueryManager.Manager.ValidScannerValue(serialNumber, conn, Request, TransactionWMS.Return, QueryTypeEnum.AddRecord, mainBusinessItem, receiveCTRBusinessItem, null, receiveCTRBusinessItem.UserFields, false);

            if (!searchPattern)
                throw new Exception(Translator.Translate("Incorrect Serial Number"));
            var existingSerials = receiveCTRBusinessItem.Childs[0].Properties.Where(bt => bt.Properties.GetValue<string>("DistNumber").Equals(serialNumber, StringComparison.InvariantCultureIgnoreCase));

            // Quantities already entered for this serial are deducted from the available stock.
            // For example, on-hand 3 minus existing lines of 1 and 1 leaves 1. If every unit is
            // already entered, the result is 0 and the scan is rejected.
            var stockQty = conn.ReturnAvailableSerialOnHandQTy(itemCode, cardCode, serialNumber) - existingSerials.Sum(prp => (Double)prp.Properties["Quantity"]);

            if (stockQty <= 0)
                throw new Exception(Translator.Translate("Not enough stock quantity"));

            receiveCTRBusinessItem["DistNumber"] = serialNumber;
            receiveCTRBusinessItem["StockQuantity"] = stockQty;
            // When this setting is on, the whole remaining stock becomes the workflow quantity and
            // any quantity in the barcode is ignored.
            if (CustomConfiguration.ReadBoolValue("CommonSetAvailableQuantityInWorkflowQuantity"))
                receiveCTRBusinessItem["Quantity"] = receiveCTRBusinessItem["StockQuantity"];
            else
            {
                // A barcode quantity is capped at the remaining stock. With stock 1 and barcode
                // quantity 5 the line gets 1. With stock 4 and barcode quantity 2 it gets 2. A
                // barcode without a positive quantity leaves 0, for the user to enter.
                if (decoder.GetQuantity() > 0)
                    receiveCTRBusinessItem["Quantity"] = (receiveCTRBusinessItem["StockQuantity"] < decoder.GetQuantity() ? receiveCTRBusinessItem["StockQuantity"] : decoder.GetQuantity());
                else
                    receiveCTRBusinessItem["Quantity"] = 0;
            }
            response.Content = new ObjectContent<BusinessItem>(receiveCTRBusinessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut]
        [Route("api/Return/Scanner/ProcessWorkflow")]
        public HttpResponseMessage ScannerProcessItemWorkflow(ScannerPlaceholder scannerData, string printerName = "")
        {
            // Only the placeholder is forwarded; the scanner data itself plays no part in this
            // call.
            return ProcessItemWorkflow(scannerData.PlaceHolder, printerName);
        }
        [HttpPut]
        [Route("api/Return/Scanner/RefreshItemData")]
        public HttpResponseMessage ScannerRefreshItemData(ScannerPlaceholder scannerData)
        {
            // As with the workflow endpoint, only the placeholder is passed on.
            return RefreshItemData(scannerData.PlaceHolder);
        }

        /// <summary>
        /// Adds one line to the sub item as a property bag. Completed starts as the string "0",
        /// Highlighted as false, and FirstLocation copies the warehouse code.
        /// </summary>
        void AddLineToBusinessItem(SubBusinessItem subBusinessItem, string itemCode, string itemName, string whsCode, bool binEnabled, string uom, string manageType, double quantity, double openQuantity, int baseDocEntry, int baseDocLineNum, string revision)
        {
            BusinessProperties lineProperties = new BusinessProperties();
            lineProperties.Add(new BusinessProperty() { Name = "Completed", Value = "0" });
            lineProperties.Add(new BusinessProperty() { Name = "ItemCode", Value = itemCode });
            lineProperties.Add(new BusinessProperty() { Name = "ItemName", Value = itemName });
            lineProperties.Add(new BusinessProperty() { Name = "Quantity", Value = quantity });
            lineProperties.Add(new BusinessProperty() { Name = "OpenQuantity", Value = openQuantity });
            lineProperties.Add(new BusinessProperty() { Name = "WhsCode", Value = whsCode });
            lineProperties.Add(new BusinessProperty() { Name = "BinEnabled", Value = binEnabled });
            lineProperties.Add(new BusinessProperty() { Name = "UoM", Value = uom });
            lineProperties.Add(new BusinessProperty() { Name = "BaseDocEntry", Value = baseDocEntry });
            lineProperties.Add(new BusinessProperty() { Name = "BaseDocLineNum", Value = baseDocLineNum });
            lineProperties.Add(new BusinessProperty() { Name = "ManageType", Value = manageType });
            lineProperties.Add(new BusinessProperty() { Name = "Highlighted", Value = false });
            lineProperties.Add(new BusinessProperty() { Name = "FirstLocation", Value = whsCode });
            lineProperties.Add(new BusinessProperty() { Name = "Revision", Value = revision });
            // Line keys start at 0 for an empty list and otherwise continue after the highest
            // WMSLineNum. Existing keys 0, 1 and 4 give 5, so gaps from removed lines are not
            // reused.
            int key = 0;
            if (subBusinessItem.Properties.Count > 0)
            {
                key = subBusinessItem.Properties.Max(pr => pr.Properties.GetValue<int>("WMSLineNum")) + 1;
            }
            // The key is typed as Int so the Max read above can take it back with GetValue<int> on
            // later calls.
            lineProperties.Add(new BusinessProperty() { Name = "WMSLineNum", Value = key, DataType = PropertyDataType.Int });
            subBusinessItem.Properties.Add(new SubBusinessItemContainer() { Properties = lineProperties });
        }
    }
}
