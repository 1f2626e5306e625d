/*
 * Handles barcode scans made while receiving goods. Scanner resolves the scanned item and then
 * does one of three things: it acts on a matching document line, asks the client to pick a line,
 * or hands off to the add-item workflow or AddNewItem. ScannerNewSubLine and ScannnerStorageInfo
 * fill a batch or serial sub-line from a scan, and ScannnerStorageInfo first offers existing
 * sub-lines with the same number for editing. Both parse the decoder before calling HandleScan.
 * HandleScan writes batch or serial, dates, bin and quantity into the sub-line, and throws when
 * the scanned item or bin does not fit.
 */
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model.BO;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.CheckPointValidation;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools.Common;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Web.Http;
using System.Xml.Serialization;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Created once and shared by every instance of the controller.
        /// </summary>
        private static XmlSerializer serializerWorkflow = new XmlSerializer(typeof(Workflow));
        private static XmlSerializer serializerBusinessobject = new XmlSerializer(typeof(BusinessObject));
        #region Logger
        /// <summary>
        /// A named logger shared by all requests.
        /// </summary>
        private static NLog.Logger _log = NLog.LogManager.GetLogger("CylaLia WMS Server");
        #endregion
        #region Scanner
        /// <summary>
        /// Entry point for a scan on the document screen. scannerAdditionalInfo carries the line
        /// number the client chose after an earlier options response.
        /// </summary>
        [HttpPut]
        [Route("api/GoodsReceipt/Scanner")]
        [SupportedScanningSegments("ItemCode","BatchNumber","SerialNumber","BinOrWhs","Quantity", "ProductionDate", "ExpiryDate")]
        public HttpResponseMessage Scanner(ScannerPlaceholder scannerData, string scannerAdditionalInfo = "",string printerName = "")
        {
            HttpResponseMessage httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            
            // The decoder is chosen per request from the default Decoder, the scanned data, the
            // connection token and the database kind.
            BarcodeDecoder barcodeDecoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            HelperScanner helperScanner = new HelperScanner(barcodeDecoder, Connection);
            BusinessItem businessItem = scannerData.BusinessItem;
            string baseItemCode = helperScanner.GetItemCode(scannerData.ScannerData.RawDataString);
            string baseBatchNumber = barcodeDecoder.GetBatch();

            // When the whole raw scan equals the resolved item code, the barcode held only the
            // item code, so any batch the decoder derived from it is dropped. For example, a scan
            // "ABC123" resolving to item "ABC123" yields no batch.
            if (!string.IsNullOrEmpty(baseItemCode) && baseItemCode.EqualsICIC(barcodeDecoder.RawData))
                baseBatchNumber = string.Empty;

            if (!string.IsNullOrEmpty(baseItemCode))
            {
                // Matching existing lines is tried only when the document already has lines;
                // otherwise the code goes straight to adding the item.
                if(businessItem.Childs != null && businessItem.Childs.Count > 0)
                {
                    // -1 means no specific line has been chosen yet.
                    int editLineNumber = -1;
                    
                    if(string.IsNullOrEmpty(scannerAdditionalInfo))
                    {
                        // Lines are compared by item code, ignoring case.
                        var editableLines = businessItem.Childs[0].Properties.Where(p => p.Properties.GetValue<string>("ItemCode").Equals(baseItemCode, StringComparison.InvariantCultureIgnoreCase));

                        // Several lines share the item. A known batch narrows them to lines with a
                        // sub-line of that DistNumber: one match picks its WMSLineNum, several
                        // return a choice, and none leaves -1 so the first line with the item is
                        // used.
                        if (editableLines.Count() > 1)
                        {
                            if (!string.IsNullOrEmpty(baseBatchNumber))
                            {
                                var editableLinesBatches = editableLines.Where(pr => pr.SubLines.ToList().Exists(prp => prp.Properties.GetValue<string>("DistNumber").Equals(baseBatchNumber, StringComparison.InvariantCultureIgnoreCase)));

                                if (editableLinesBatches.Count() == 1)
                                {
                                    editLineNumber = editableLinesBatches.First().Properties["WMSLineNum"];
                                }
                                else if (editableLinesBatches.Count() > 1)
                                    return ResponseTools.GetOptionsSelectLineItemToEditResponse(editableLinesBatches, Translator);
                            }
                            else
                            {
                                // With no batch to tell them apart, the user must pick among all
                                // lines holding the item.
                                return ResponseTools.GetOptionsSelectLineItemToEditResponse(editableLines, Translator);
                            }
                        }
                    }
                    else
                        editLineNumber = int.Parse(scannerAdditionalInfo);

                    // Defaults to the first line with the item. If the chosen WMSLineNum matches
                    // no line, line becomes null and the scan falls through to adding the item.
                    SubBusinessItemContainer line = businessItem.Childs[0].Properties.FirstOrDefault(pr => pr.Properties.GetValue<string>("ItemCode").Equals(baseItemCode, StringComparison.InvariantCultureIgnoreCase));

                    if(editLineNumber > -1)
                        line = businessItem.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == editLineNumber);
                    
                    if(line != null)
                    {
                        // The SetItemInLine checkpoint validation runs before the line is acted
                        // on.
                        CheckPointValidationManager.Manager.ExecuteValidation(Connection,Request, (TransactionWMS)businessItem["TransactionWMS"], CheckPointTypeEnum.SetItemInLine, businessItem, null, line,businessItem.UserFields);
                        return ActionDoWithLine(businessItem,line,barcodeDecoder, scannerData.ScannerData.RawDataString,printerName);
                    }
                   
                }
               

                // The header warehouse is passed to AddNewItem as the location code.
                string baseBinLocationCode = businessItem["WhsCode"];

                // The workflow runs when the header has no warehouse or when configuration allows
                // items from another warehouse. Otherwise the item is added directly with the
                // header warehouse.
                if (string.IsNullOrEmpty(baseBinLocationCode) || CustomConfiguration.ReadBoolValue("GoodsReceiptEnableAddingItemDifferentWarehouse"))
                {
                    // The item code is stored on the header before the workflow starts, and -1 is
                    // passed in place of a line number.
                    businessItem["ItemCode"] = baseItemCode;
                    return Workflow(businessItem,"AddDocumentItemWorkflow",barcodeDecoder,-1, scannerData.ScannerData.RawDataString);
                }
                else
                    return AddNewItem(businessItem, baseItemCode, baseBinLocationCode, barcodeDecoder, scannerData.ScannerData.RawDataString,printerName);
            }
            else
                return ResponseTools.GetErrorResponse("Invalid barcode");

           
        }
        
        /// <summary>
        /// Expects BusinessItems[0] to be the document and [1] the sub-line to fill. It returns
        /// that sub-line as JSON after HandleScan has written into it.
        /// </summary>
        [HttpPut]
        [Route("api/GoodsReceipt/Scanner/NewSubLine")]
        [SupportedScanningSegments("ItemCode", "BatchNumber", "SerialNumber", "BinOrWhs", "Quantity", "ProductionDate", "ExpiryDate")]
        public HttpResponseMessage ScannerNewSubLine(ScannerPlaceholder scannerData)
        {
            HttpResponseMessage httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            BarcodeDecoder barcodeDecoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var cn = Connection;
            // Parsing must come before HandleScan, which only reads values from the decoder.
            barcodeDecoder.Parse(scannerData.ScannerData.RawData);
            BusinessItem parent = scannerData.PlaceHolder.BusinessItems[0];
            var value = scannerData.PlaceHolder.BusinessItems[1];
            HandleScan(cn, barcodeDecoder, parent, value);
            httpResponseMessage.Content = new ObjectContent(typeof(BusinessItem), value, new JsonMediaTypeFormatter());
            return httpResponseMessage;

        }


        /// <summary>
        /// Picks the decoder for this scan and delegates to the private overload.
        /// </summary>
        [HttpPut]
        [Route("api/GoodsReceipt/Scanner/StorageInfo")]
        [SupportedScanningSegments("BatchNumber", "SerialNumber", "BinOrWhs", "Quantity", "ProductionDate", "ExpiryDate")]
        public HttpResponseMessage ScannnerStorageInfo(ScannerPlaceholder scannerData, string scannerAdditionalInfo="")
        {
            BarcodeDecoder preferredDecoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            return ScannnerStorageInfo(scannerData, preferredDecoder, scannerAdditionalInfo);
        }

        private HttpResponseMessage ScannnerStorageInfo(ScannerPlaceholder scannerData, BarcodeDecoder preferredDecoder, string scannerAdditionalInfo="")
        {
            HttpResponseMessage httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            // Casting to object forces a reference comparison, so any == operator BarcodeDecoder
            // defines is bypassed. A null decoder falls back to the controller's Decoder.
            var decoder = ((object)preferredDecoder == (object)null) ? Decoder : preferredDecoder;
            var cn = Connection;
            decoder.Parse(scannerData.ScannerData.RawData);
            BusinessItem businessItem = null;
            BusinessItem lineItem = null;
            // The document is always first. With three items the line is the third, otherwise it
            // is the second.
            if (scannerData.PlaceHolder.BusinessItems.Count() == 3)
            {
                businessItem = scannerData.PlaceHolder.BusinessItems[0];
                lineItem = scannerData.PlaceHolder.BusinessItems[2];
            }
            else
            {
                businessItem = scannerData.PlaceHolder.BusinessItems[0];
                lineItem = scannerData.PlaceHolder.BusinessItems[1];
            }
            // BN takes the batch and SN the serial; any other type uses the raw scanner value as
            // the number.
            string itemIdentifierType = lineItem["Type"];
            string distNumber = "";
            if (itemIdentifierType.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                distNumber = decoder.GetBatch();
            else if (itemIdentifierType.Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                distNumber = decoder.GetSerial();
            else
                distNumber = scannerData.ScannerData.ScannerValue;
            string checkItemCode = lineItem["ItemCode"];
            // Same rule as in Scanner: a scan that is only the item code carries no batch or
            // serial.
            if (!string.IsNullOrEmpty(checkItemCode) && checkItemCode.EqualsICIC(decoder.RawData))
                distNumber = string.Empty;

            var editableLines = lineItem.Childs[0].Properties.Where(bt => bt.Properties.GetValue<string>("DistNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase));
            // "AddNew" skips the edit prompt and always adds a sub-line.
            bool addNew = scannerAdditionalInfo.Equals("AddNew");

            if (string.IsNullOrEmpty(scannerAdditionalInfo))
            {
                bool forceEdit = false;

                // Even a single match returns the options response, so the client confirms editing
                // it rather than adding a new one. With no match the code goes on to add.
                if(editableLines.Count() == 1)
                    forceEdit = true;

                if (editableLines.Count() > 1 | forceEdit)
                {
                    return ResponseTools.GetOptionsSelectLineBatchToEditResponse(
                        "LineId", editableLines, Translator);
                }
            }
            else if(!addNew)
            {
                // Any other value is the LineId of the sub-line to edit. int.Parse throws if it is
                // not a number.
                int lineId = int.Parse(scannerAdditionalInfo);
                return SetEditLineQty(lineItem, lineId);
            }

            this.BeforeAddNewSubLine(lineItem);

            // Passing addNew as ignoreError means an unknown bin does not throw when the client
            // chose to add a new sub-line.
            HandleScan(cn, decoder, businessItem, lineItem, addNew);

            httpResponseMessage.Content = new
                ObjectContent(typeof(BusinessItem), lineItem, new JsonMediaTypeFormatter());
            return httpResponseMessage;

        }
        /// <summary>
        /// Copies decoded values into the sub-line value. The header is read for Type, WhsCode and
        /// ItemCode, and parent is used only for bin validation.
        /// </summary>
        private void HandleScan(WMSConnection conn, BarcodeDecoder decoder, BusinessItem parent, BusinessItem value,
         bool ignoreError = false)
        {
            string item = value["ItemCode"];
            var itemIdentifierType = value.Header[ "Type"];
            string scannedItemCode = decoder.GetItemCodeIdentifier();
            

            string batch = "";
            // A type other than BN or SN leaves batch empty, so DistNumber is not written.
            if (itemIdentifierType.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                batch = decoder.GetBatch();
            else if (itemIdentifierType.Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                batch = decoder.GetSerial();
            if (!string.IsNullOrEmpty(item) && item.EqualsICIC(decoder.RawData))
                batch = string.Empty;

            if (!string.IsNullOrEmpty(scannedItemCode))
            {
                // The scanned identifier is mapped to an item code through the connection before
                // it is compared with the line's item.
                scannedItemCode = conn.GetItemCode(scannedItemCode, "");
                if (!item.Equals(scannedItemCode, StringComparison.InvariantCultureIgnoreCase))
                    throw new Exception(Translator.Translate("Scanned item does not match selected item"));
            }
            // The culture for parsing scanned dates comes from the custom configuration.
            CultureInfo ci = CylaLia.Base.Tools.DateTools.GetCultureInfoForScannedDateParsing(CustomConfiguration);
            if (!string.IsNullOrEmpty(batch))
            {
                value["DistNumber"] = batch;

                // Under this setting, the raw Batch application identifier value is also passed on
                // for copying to another field of the sub-line.
                if (CustomConfiguration.ReadBoolValue("ScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt"))
                    Manager.ExecuteScannerCopyFieldBatchWhenReceiptSAPObject(conn, value, decoder.GetValue(SupportedApplicationIdentifier.Batch));
            }

            if (decoder.HasValue(SupportedApplicationIdentifier.ProdDate))
            {
                DateTime dat;

                string val = decoder.GetValue(SupportedApplicationIdentifier.ProdDate);
                // Dates use the yyMMdd format, so "250131" becomes 31 Jan 2025. A value that does
                // not parse leaves MnfDate unchanged.
                if (DateTime.TryParseExact(val, "yyMMdd", ci, DateTimeStyles.None, out dat))
                    value["MnfDate"] = dat;
            }

            //Expiry Date
            if (decoder.HasValue(SupportedApplicationIdentifier.ExpDate))
            {
                DateTime dat;

                string val = decoder.GetValue(SupportedApplicationIdentifier.ExpDate);
                if (DateTime.TryParseExact(val, "yyMMdd", ci, DateTimeStyles.None, out dat))
                    value["ExpDate"] = dat;
            }

            if (decoder.HasValue(SupportedApplicationIdentifier.Location))
            {
                //Location LOC
                //Check if Scanned AI represents proper value that exists in database.
                var scannedBin = decoder.GetValue(SupportedApplicationIdentifier.Location);
                // A known bin is resolved within the header warehouse and then checked by the
                // ScannerBinCode custom query, which can still reject it.
                if (conn.IsBin(scannedBin))
                {
                    var binCode = conn.BinCode(scannedBin, value.Header.GetValue<string>("WhsCode"));
                    value["BinCode"] = binCode;
                    if (!CustomQueryManager.Manager.ValidScannerValue(binCode,conn,Request,
                                  TransactionWMS.WarehouseGoodsReceipt, QueryTypeEnum.ScannerBinCode, parent, value, null,value.UserFields,false))
                        throw new Exception(Translator.Translate("Incorrect BinCode"));
                }
                else if(!ignoreError)
                    throw new Exception(Translator.Translate("Scanned Bin Location does not exist in datebase"));
            }
            double quantity = 0;

            // A positive quantity is written directly. Zero falls back to the UoM barcode default,
            // and a negative value changes nothing.
            quantity = decoder.GetQuantity();

            if (quantity > 0)
                value["Quantity"] = quantity;
            if (quantity == 0)
            {
                string itemCode = value.Header.GetValue<string>("ItemCode");
                string baseItemCode = decoder.GetItemCodeIdentifier();
                // When no item identifier was decoded, the raw scan is looked up as a UoM barcode.
                if (string.IsNullOrEmpty(baseItemCode))
                    baseItemCode = decoder.RawData;
                int itemUomGroupEntry = Connection.GetItemUomGroupEntry(itemCode);

                // A return of -1 means the item has no UoM group, so there is no barcode default
                // to take.
                if (itemUomGroupEntry > -1)
                {
                    double itemDefaultQty = Connection.GetItemDefaultQtyFromUomBarcode(itemCode, baseItemCode, itemUomGroupEntry);

                    // Only a positive default overrides the quantity; otherwise the sub-line keeps
                    // its existing Quantity.
                    if (itemDefaultQty > 0)
                        value["Quantity"] = itemDefaultQty;
                }
            }
        }
        #endregion
    }
}
