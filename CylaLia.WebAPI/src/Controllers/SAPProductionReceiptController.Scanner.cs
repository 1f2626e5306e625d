/*
 * Handles barcode scans on production receipt documents through three PUT endpoints, each picking
 * a decoder per request with BarcoderSelector. The main scan endpoint finds the document line for
 * the scanned item code. When several lines share that item, it narrows them by batch number or
 * asks the client to choose. It then runs before-scan checkpoint validation and passes the line to
 * ActionDoWithLine. The StorageInfo endpoint matches the scanned batch, serial or raw value
 * against the sub-lines of one line, and either offers choices, edits a chosen sub-line's quantity
 * or adds a new sub-line. Both that path and the NewSubLine endpoint end in HandleScan, which
 * writes the decoded values onto the sub-line.
 */
using CylaLia.Base;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using BusinessItem = CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SAPProductionReceiptController : BaseController
    {
        
        
        
        /// <summary>
        /// scannerAdditionalInfo carries the WMSLineNum the client picked from an earlier options
        /// response. When it is set, the duplicate-line check is skipped and that line number is
        /// used directly.
        /// </summary>
        [HttpPut]
        [Route("api/SAPProductionReceipt/Scanner")]
        [SupportedScanningSegments("ItemCode", "BatchNumber", "SerialNumber", "BinOrWhs", "ProductionDate", "ExpiryDate")]

        public HttpResponseMessage Scanner(ScannerPlaceholder scannerData, string scannerAdditionalInfo = "", string printerName = "")
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            WMSConnection conn = Connection;
            BarcodeDecoder decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            HelperScanner helper = new HelperScanner(decoder, conn);
            BusinessItem.BusinessItem businessItem = scannerData.BusinessItem;

            // The item code comes from the raw scanned string through the helper, while the batch
            // number is read from the decoder.
            string itemCode = helper.GetItemCode(scannerData.ScannerData.RawDataString);
            string batchNumber = decoder.GetBatch();


            // An empty item code, or a document with no child lines, falls through to the "Invalid
            // barcode" error at the end.
            if (!string.IsNullOrEmpty(itemCode))
            {
                if (businessItem.Childs != null && businessItem.Childs.Count > 0)
                {
                    int wmsLineNum = -1;
                    if (string.IsNullOrEmpty(scannerAdditionalInfo))
                    {
                        // Only the first child collection is searched for document lines, and
                        // ItemCode is matched case-insensitively.
                        var foundItems = businessItem.Childs[0].Properties.Where(p => p.Properties.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                        // Example: two lines hold the scanned item and the barcode carries batch
                        // B1. If only one line has a sub-line with DistNumber B1, that line's
                        // WMSLineNum is used. If both have it, the client gets options. If neither
                        // has it, wmsLineNum stays -1 and the first line with the item is used
                        // below.
                        if (foundItems.Count() > 1)
                        {
                            if (!string.IsNullOrEmpty(batchNumber))
                            {

                                var foundItemsWithBatch = foundItems.Where(pr => pr.SubLines.Exists(prp => prp.Properties.GetValue<string>("DistNumber").Equals(batchNumber, StringComparison.InvariantCultureIgnoreCase)));
                                if (foundItemsWithBatch.Count() == 1)
                                    wmsLineNum = foundItemsWithBatch.First().Properties["WMSLineNum"];
                                else if (foundItemsWithBatch.Count() > 1)
                                    return ResponseTools.GetOptionsSelectLineItemToEditResponse(foundItemsWithBatch, Translator);
                            }
                            else
                            {
                                // With no batch to tell the lines apart, the client must choose
                                // one, and its choice returns as scannerAdditionalInfo.
                                return ResponseTools.GetOptionsSelectLineItemToEditResponse(foundItems, Translator);
                            }
                        }



                    }
                    else
                        wmsLineNum = int.Parse(scannerAdditionalInfo);

                    // The default is the first line with a matching item code. It is replaced by
                    // the WMSLineNum match when a line number was chosen, and that match does not
                    // check the item code again.
                    BusinessItem.SubBusinessItemContainer line = businessItem.Childs[0].Properties.FirstOrDefault(pr => pr.Properties.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));

                    if (wmsLineNum > -1)
                        line = businessItem.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == wmsLineNum);
                    if (line != null)
                    {
                        // Checkpoint validation sees the line before ActionDoWithLine applies the
                        // scan. It uses the transaction type stored on the business item.
                        CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)businessItem["TransactionWMS"], CheckPointTypeEnum.BeforeScanningLine, businessItem, null, line, businessItem.UserFields);
                        return ActionDoWithLine(businessItem, line, decoder, scannerData.ScannerData.RawDataString, printerName);
                    }
                    else
                    {
                        // The barcode had an item code, but no line matched it or the chosen
                        // WMSLineNum.
                        return ResponseTools.GetErrorResponse("Item not found on the list");
                    }
                }
            }


            return ResponseTools.GetErrorResponse("Invalid barcode");

        }



        /// <summary>
        /// Expects BusinessItems[0] to be the document header and BusinessItems[1] the new
        /// sub-line, and returns the filled sub-line as JSON. Unlike the other endpoints, this one
        /// supports a Quantity segment.
        /// </summary>
        [HttpPut]
        [Route("api/SAPProductionReceipt/Scanner/NewSubLine")]
        [SupportedScanningSegments("ItemCode", "BatchNumber", "SerialNumber", "BinOrWhs", "Quantity", "ProductionDate", "ExpiryDate")]

        public HttpResponseMessage ScannerNewSubLine(ScannerPlaceholder scannerData)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            BarcodeDecoder decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);

            WMSConnection conn = Connection;


            // Parse has to run before HandleScan, because HandleScan reads only the decoder's
            // parsed values.
            decoder.Parse(scannerData.ScannerData.RawData);
            BusinessItem.BusinessItem parentHeader = scannerData.PlaceHolder.BusinessItems[0];
            BusinessItem.BusinessItem newChild = scannerData.PlaceHolder.BusinessItems[1];
            HandleScan(conn, decoder, parentHeader, newChild);
            response.Content = new ObjectContent<BusinessItem.BusinessItem>(newChild, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }


        /// <summary>
        /// Selects the decoder for this request and delegates to the private overload.
        /// </summary>
        [HttpPut]
        [Route("api/SAPProductionReceipt/Scanner/StorageInfo")]
        [SupportedScanningSegments("ItemCode", "BatchNumber", "SerialNumber", "BinOrWhs", "ProductionDate", "ExpiryDate")]

        public HttpResponseMessage ScannnerStorageInfo(ScannerPlaceholder scannerData, string scannerAdditionalInfo = "")
        {
            BarcodeDecoder decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);

            return ScannnerStorageInfo(scannerData, decoder, scannerAdditionalInfo);
        }

        /// <summary>
        /// A null decoder falls back to the controller's Decoder.
        /// </summary>
        HttpResponseMessage ScannnerStorageInfo(ScannerPlaceholder scannerData,BarcodeDecoder preferredDecoder, string scannerAdditionalInfo = "")
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            BarcodeDecoder decoder = preferredDecoder == null ? Decoder : preferredDecoder;

            WMSConnection conn = Connection;

            decoder.Parse(scannerData.ScannerData.RawData);
            BusinessItem.BusinessItem parent = null;
            BusinessItem.BusinessItem child = null;


            HelperScanner helper = new HelperScanner(decoder, conn);

            // When three business items are sent, the middle one is skipped and the third is the
            // line being edited. Otherwise the second item is that line.
            if (scannerData.PlaceHolder.BusinessItems.Count() == 3)
            {
                parent = scannerData.PlaceHolder.BusinessItems[0];
                child = scannerData.PlaceHolder.BusinessItems[2];

            }
            else
            {
                parent = scannerData.PlaceHolder.BusinessItems[0];
                child = scannerData.PlaceHolder.BusinessItems[1];
            }


            string itemCode = helper.GetItemCode(scannerData.ScannerData.RawDataString);

            // A barcode without an item code passes this check. A barcode whose item code differs
            // from the line's ItemCode is rejected.
            if (!string.IsNullOrEmpty(itemCode) && !itemCode.EqualsICIC(child.GetValue<string>("ItemCode")))
                return ResponseTools.GetErrorResponse(Translator.Translate("Invalid barcode"));

            // A type of BN takes the batch and SN takes the serial. Any other type uses the raw
            // scanned value as the distribution number.
            string type = child["Type"];
            string distNumber = "";
            if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                distNumber = helper.GetBatchNumber(scannerData.ScannerData.RawDataString);
            else if (type.Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                distNumber = helper.GetSerialNumber(scannerData.ScannerData.RawDataString);
            else
                distNumber = scannerData.ScannerData.ScannerValue;


            // Matches the distribution number against the existing sub-lines of the line, ignoring
            // case.
            var foundItems = child.Childs[0].Properties.Where(bt => bt.Properties.GetValue<string>("DistNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase));

            
                // On the first pass, with no additional info, one or more matches return a LineId
                // selection to the client, and no match goes on to add a sub-line. On the second
                // pass, a numeric LineId edits that sub-line's quantity, while "AddNew" falls
                // through to adding a sub-line.
                if (string.IsNullOrEmpty(scannerAdditionalInfo))
                {
                    bool checkCreationOfNewLine = false;
                    if (foundItems.Count() == 1)
                    {
                        checkCreationOfNewLine = true;
                    }
                    if (foundItems.Count() > 1 || checkCreationOfNewLine)
                        return ResponseTools.GetOptionsSelectLineBatchToEditResponse("LineId", foundItems, Translator);

                }
                else if (!scannerAdditionalInfo.Equals("AddNew"))
                {
                    int selectedLineId = int.Parse(scannerAdditionalInfo);
                    return SetEditLineQty(child,selectedLineId);
                }



            // BeforeAddNewSubLine prepares the child line before HandleScan fills in the scanned
            // values.
            BeforeAddNewSubLine(child);
            HandleScan(conn, decoder, parent, child);
                response.Content = new ObjectContent<BusinessItem.BusinessItem>(child, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

                return response;
           


        }






        /// <summary>
        /// Copies decoded barcode values onto value. It throws when the scanned item differs from
        /// the selected item, or when a scanned bin fails the custom query check.
        /// value.Header["Type"] decides whether a batch or a serial is read.
        /// </summary>
        private void HandleScan(WMSConnection conn, BarcodeDecoder decoder, BusinessItem.BusinessItem parent, BusinessItem.BusinessItem value)
        {
            const string distNumberProperty = "DistNumber";

            #region serial or batch type
            string type = value.Header["Type"];
            #endregion

            // The decoder's item identifier is mapped to an item code with
            // ItemsExtensions.GetItemCode before it is compared with the selected ItemCode.
            string itemCode = decoder.GetItemCodeIdentifier();
            string distNumber = "";
            if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                distNumber = decoder.GetBatch();
            else if (type.Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                distNumber = decoder.GetSerial();

            if (!string.IsNullOrEmpty(itemCode))
            {
                itemCode = ItemsExtensions.GetItemCode(conn, itemCode);
                string selectedItemCode = value["ItemCode"];
                if (!selectedItemCode.Equals(itemCode, StringComparison.InvariantCultureIgnoreCase))

                    throw new Exception(Translator.Translate("Scanned item does not match selected item"));

            }


            // Only BN and SN types can produce a distribution number, so for other types
            // DistNumber is left as it was.
            if (!string.IsNullOrEmpty(distNumber))
            {
                value[distNumberProperty] = distNumber;

                // Under this configuration flag, the decoder's raw BatchNumber value is also
                // handed to Common.Manager for copying onto the receipt.
                if (CustomConfiguration.ReadBoolValue("ScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt"))
                    Common.Manager.ExecuteScannerCopyFieldBatchWhenReceiptSAPObject(conn, value, decoder.GetValue(SupportedApplicationIdentifier.BatchNumber));
            }
            // The culture comes from configuration and is used for both date parses below.
            System.Globalization.CultureInfo cultureInfo = CylaLia.Base.Tools.DateTools.GetCultureInfoForScannedDateParsing(CustomConfiguration);

            if (decoder.HasValue(SupportedApplicationIdentifier.ProductionDate))
            {
                DateTime prodDate;
                string prodDateVal = decoder.GetValue(SupportedApplicationIdentifier.ProductionDate);
                // Dates are read as six digits in yyMMdd form. A value that does not parse leaves
                // MnfDate unchanged and raises no error.
                if (DateTime.TryParseExact(prodDateVal, "yyMMdd", cultureInfo, System.Globalization.DateTimeStyles.None, out prodDate))
                    value["MnfDate"] = prodDate;
            }

            if (decoder.HasValue(SupportedApplicationIdentifier.ExpiryDate))
            {
                DateTime expDate;
                string expDateVal = decoder.GetValue(SupportedApplicationIdentifier.ExpiryDate);
                // The same yyMMdd parse as the production date, and an unparseable value leaves
                // ExpDate as it was.
                if (DateTime.TryParseExact(expDateVal, "yyMMdd", cultureInfo, System.Globalization.DateTimeStyles.None, out expDate))
                    value["ExpDate"] = expDate;
            }
            if (decoder.HasValue(SupportedApplicationIdentifier.Location))
            {
                string location = decoder.GetValue(SupportedApplicationIdentifier.Location);
                // A location is used only when it resolves as a bin. It is then turned into a bin
                // code within the header's warehouse and validated by the BinCodeWhenReceipt
                // custom query.
                if (conn.IsBin(location))
                {
                    string binCode = conn.BinCode(location, value.Header.GetValue<string>("WhsCode"));
                    value["BinCode"] = binCode;

                    if (!CustomQueryManager.Manager.ValidScannerValue(binCode, conn, Request, TransactionWMS.ProductionReceipt, QueryTypeEnum.BinCodeWhenReceipt, parent, value, null, value.UserFields, false))
                    {
                        throw new Exception(Translator.Translate("Incorrect BinCode"));
                    }
                }
            }


            // Quantity is overwritten only when the decoded value is positive, so a zero or
            // missing quantity keeps the line's existing value.
            double quantity = 0;
            quantity = decoder.GetQuantity();
            if (quantity > 0)
                value["Quantity"] = quantity;
        }





    }
}
