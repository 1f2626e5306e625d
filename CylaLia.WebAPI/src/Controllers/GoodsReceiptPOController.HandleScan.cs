/*
 * Takes a scan decoded by BarcodeDecoder and copies what it carries onto a goods receipt line
 * (value) of a document (parent). It first checks that any item code found in the scan matches the
 * line's item. It then fills in the batch or serial number, dates, bin, supplier number, custom
 * attributes, catch weight and quantity. The quantity steps run in sequence, and each later one
 * reads value["Quantity"] as the earlier steps left it. IsBaseOn separately reports whether a line
 * points at a base document.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.Model.Scanner;
using System.Web.Mvc;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using static CylaLia.WebAPI.Tools.ControllerTools.Common;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Globalization;
using System.Linq;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController: CylaLia.Base.BaseController
    {
        /// <summary>
        /// Throws when the scanned item differs from the line's item or when the bin fails
        /// validation; fields written before the throw stay written on value.
        /// </summary>
        private void HandleScan(WMSConnection conn, BarcodeDecoder decoder,BusinessItem parent,BusinessItem value, string rawDataString)
        {
            string ItemCode = value["ItemCode"];
            string scanType = value.Header["Type"];
            string scanCode = value.Header["UoM"];
            string cardCode = value.Header["CardCode"];
            
            HelperScanner scanHelper = new HelperScanner(decoder, conn);
            // An empty result means no item code was recognised in the scan, so the item match
            // check is skipped and later steps fall back to the header ItemCode.
            string codeReadByReader = scanHelper.GetItemCode(rawDataString, cardCode );
            string serial = "";

            if (!string.IsNullOrEmpty(codeReadByReader))
            {
                // The reader's code goes through conn.GetItemCode before being compared
                // case-insensitively with the line's ItemCode.
                codeReadByReader = conn.GetItemCode(codeReadByReader);

                if (!ItemCode.Equals(codeReadByReader, StringComparison.InvariantCultureIgnoreCase))
                    throw new Exception(Translator.Translate("Scanned item does not match selected item"));
            }

            DateTime tmpDate;
            // This culture is used only with the fixed yyMMdd pattern for the three date
            // identifiers below.
            CultureInfo CultureInfoForScannedDateParsing = CylaLia.Base.Tools.DateTools.GetCultureInfoForScannedDateParsing(CustomConfiguration);
            // BN takes the batch and SN takes the serial. An item whose serials are managed on
            // release also takes the serial, even when the type is not SN. For any other type,
            // serial stays empty.
            if (scanType.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                serial = decoder.GetBatch();
            else if (scanType.Equals("SN", StringComparison.InvariantCultureIgnoreCase) || conn.GetManageSerialMethodOnReleaseOnly(value.Header.GetValue<string>("ItemCode")))
                serial = decoder.GetSerial();

            // A scan whose raw data is just the item code carries no batch or serial, so whatever
            // the decoder returned is dropped.
            if (!string.IsNullOrEmpty(ItemCode) && ItemCode.EqualsICIC(decoder.RawData))
                serial = string.Empty;

            if (!string.IsNullOrEmpty(serial))
            {
                value["DistNumber"] = serial;
                // When the configuration flag is on, the LotNumber identifier's value is handed to
                // the manager to copy onto the batch fields.
                if (scanType.Equals("BN", StringComparison.InvariantCultureIgnoreCase) && CustomConfiguration.ReadBoolValue("ScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt"))
                    CylaLia.WebAPI.Tools.ControllerTools.Common.Manager.ExecuteScannerCopyFieldBatchWhenReceiptSAPObject(conn, value, decoder.GetValue(SupportedApplicationIdentifier.LotNumber));
                // EmptySerialEdit is mirrored only when the line actually has that field.
                if(value.Header.Any(k=>k.Name.EqualsICIC("EmptySerialEdit")))
                    value["EmptySerialEdit"] = value["DistNumber"];
            }

            if (decoder.HasValue(SupportedApplicationIdentifier.ProductionDate))
            {
                string x = decoder.GetValue(SupportedApplicationIdentifier.ProductionDate);
                // For example, 240315 parses to 15 March 2024 under a Gregorian calendar. An
                // unparsable value leaves MnfDate unchanged without error.
                if (DateTime.TryParseExact(x, "yyMMdd", CultureInfoForScannedDateParsing, DateTimeStyles.None, out tmpDate))
                    value["MnfDate"] = tmpDate;
            }
            if (decoder.HasValue(SupportedApplicationIdentifier.ExpirationDate))
            {
                string x = decoder.GetValue(SupportedApplicationIdentifier.ExpirationDate);
                if (DateTime.TryParseExact(x, "yyMMdd", CultureInfoForScannedDateParsing, DateTimeStyles.None, out tmpDate))
                    value["ExpDate"] = tmpDate;
            }
            if (decoder.HasValue(SupportedApplicationIdentifier.BestBeforeDate))
            {
                string x = decoder.GetValue(SupportedApplicationIdentifier.BestBeforeDate);
                if (DateTime.TryParseExact(x, "yyMMdd", CultureInfoForScannedDateParsing, DateTimeStyles.None, out tmpDate))
                    value["BestBefDate"] = tmpDate;
            }

            if (decoder.HasValue(SupportedApplicationIdentifier.BinCode))
            {
                string binCode = decoder.GetValue(SupportedApplicationIdentifier.BinCode);
                // Codes that are not bins are ignored. A bin is resolved against the header's
                // WhsCode, then checked by the custom query validation, and rejection throws.
                if (conn.IsBin(binCode))
                {
                    string tmpBinCode = conn.BinCode(binCode, value.Header.GetValue<string>("WhsCode"));
                    value["BinCode"] = tmpBinCode;
                    value["ChangeWhsBin"] = true;
                    if (!CylaLia.Base.CustomQuery.CustomQueryManager.Manager.ValidScannerValue(tmpBinCode, conn, Request, TransactionWMS.Inventory, CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.HeaderItem, parent, value, null, value.UserFields, false))
                        throw new Exception(Translator.Translate("Incorrect BinCode"));
                }
            }
            if (decoder.HasValue(SupportedApplicationIdentifier.SupplierNumber))
            {
                string supNumber = decoder.GetValue(SupportedApplicationIdentifier.SupplierNumber);
                value["SupNumber"] = supNumber;
            }
            if (decoder.HasValue(CustomDecoderAdditionalIdentifiers.BatchAttribute1))
            {
                string tmp = decoder.GetValue(CustomDecoderAdditionalIdentifiers.BatchAttribute1);
                value["BatchAttribute1"] = tmp;
            }
            if (decoder.HasValue(CustomDecoderAdditionalIdentifiers.BatchAttribute2))
            {
                string tmp = decoder.GetValue(CustomDecoderAdditionalIdentifiers.BatchAttribute2);
                value["BatchAttribute2"] = tmp;
            }
            if (decoder.HasValue(CustomDecoderAdditionalIdentifiers.Manufacturerserialnumber))
            {
                string tmp = decoder.GetValue(CustomDecoderAdditionalIdentifiers.Manufacturerserialnumber);
                value["MnfSerial"] = tmp;
            }
            if (decoder.HasValue(CustomDecoderAdditionalIdentifiers.Lotnumber))
            {
                string tmp = decoder.GetValue(CustomDecoderAdditionalIdentifiers.Lotnumber);
                value["LotNumber"] = tmp;
            }
            // Records that the catch weight came from its own identifier, so the quantity step
            // below does not overwrite it.
            bool bQtyCW = false;
            if (decoder.HasValue(CustomDecoderAdditionalIdentifiers.CatchWeight))
            {
                string cwTmp = decoder.GetValue(CustomDecoderAdditionalIdentifiers.CatchWeight);
                double tmpQtyCW = 0;
                // Parsing uses the current culture, so the decimal separator follows the server's
                // settings.
                if (Double.TryParse(cwTmp, out tmpQtyCW))
                {
                    value["QuantityCatchWeight"] = tmpQtyCW;
                    bQtyCW = true;
                }
            }
            double Quantity = 0;

            // A plain item-code barcode gives no quantity. Only other barcodes ask the decoder for
            // one, and zero means none was found.
            if (!value["ItemCode"].Equals(CylaLia.WebAPI.Tools.Extensions.ItemsExtensions.GetItemCode(Connection, decoder.RawData))) Quantity = decoder.GetQuantity();
            if (Quantity > 0)
            {
                if (string.IsNullOrEmpty(codeReadByReader)) codeReadByReader = value.Header.GetValue<string>("ItemCode");
                // Catch weight handling applies only in the GOODSRECEIPTPO workflow.
                bool isCatchWeightItem = conn.IsCatchWeightItem(codeReadByReader) && parent.WorkflowID.EqualsICIC("GOODSRECEIPTPO");
                
                if (isCatchWeightItem)
                {
                    // If the scanned UoM is not the inventory UoM and no catch weight was decoded,
                    // the scanned quantity is stored as the catch weight. Otherwise it is stored
                    // as Quantity. For example, with catch weight 12.5 already decoded, a scanned
                    // 3 goes to Quantity.
                    if (!scanCode.EqualsICIC(conn.GetInventoryUoM(codeReadByReader)) && !bQtyCW)
                        value["QuantityCatchWeight"] = Quantity;
                    else
                        value["Quantity"] = Quantity;
                }
                else
                {
                    value["Quantity"] = Quantity;

                }

                // NoOfCreate copies the current Quantity. In the catch weight branch, that may be
                // the value set before this scan.
                if (value.Header.Any(k => k.Name.EqualsICIC("NoOfCreate")))
                    value["NoOfCreate"] = value["Quantity"];
            }

            //Fix quantity if scaned UoM
            Quantity = value["Quantity"];
            // If no quantity has been set yet, it is derived from the barcode's UoM definition for
            // the header item.
            if (Quantity == 0)
            {
                string currItemCode = value.Header.GetValue<string>("ItemCode");
                int itemUomGroupEntry = Connection.GetItemUomGroupEntry(currItemCode);
                double itemBarcodeQty = Connection.GetItemDefaultQtyFromUomBarcode(currItemCode, decoder.RawData, itemUomGroupEntry);
                // If the raw data matched a UoM barcode, the raw data itself is looked up.
                // Otherwise the decoder's item code identifier is used, falling back to raw data
                // when that is empty.
                string scannedItemCode = itemBarcodeQty == 0 ? decoder.GetItemCodeIdentifier() : string.Empty;
                if (string.IsNullOrEmpty(scannedItemCode))
                    scannedItemCode = decoder.RawData;
                if (itemUomGroupEntry > -1)
                {
                    // For example, a barcode quantity of 12 with NumPerMsr 6 gives Quantity 2,
                    // rounded to QtyPrecision with midpoints away from zero.
                    double oitmItemBarcodeQty = Connection.GetItemDefaultQtyFromUomBarcode(currItemCode, scannedItemCode, itemUomGroupEntry);
                    if (value != null && value.Header.Count(pr => pr.Name.Equals("NumPerMsr", StringComparison.InvariantCultureIgnoreCase)) > 0)
                    {
                        double numPerMsr = value.Header["NumPerMsr"];
                        value["Quantity"] = Math.Round(oitmItemBarcodeQty / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                    }
                }
            }

            //Fix quantity if multiple scan into static quantity record
            Quantity = value["Quantity"];
            // For items with no batch or serial management, and only when this setting is on, a
            // scan that still has no quantity gets one.
            if (Quantity == 0 && scanType.Equals("None", StringComparison.InvariantCultureIgnoreCase) && CustomConfiguration.ReadBoolValue("GRPOScanQuantityForNoneManagedWithoutOpenForm"))
            {
                // With no item code read but a bin already set, the scan counts as a bin scan and
                // only flags ChangeWhsBin. Otherwise each scan counts as one unit.
                if (string.IsNullOrEmpty(codeReadByReader) && !string.IsNullOrEmpty(value["BinCode"]))
                    value["ChangeWhsBin"] = true;
                else
                {
                    value["Quantity"] = 1;
                }

            }
            // Uses the local Quantity read before the last step, so a quantity of 1 set just above
            // does not affect this flag.
            value["ChangeDistNumber"] = !string.IsNullOrEmpty(serial) && Quantity == 0;
        }
        /// <summary>
        /// Returns true only when the line has a BaseDocEntry field whose trimmed text parses as a
        /// positive integer. For example, " 15 " gives true, while "0", "" or "abc" give false.
        /// </summary>
        private static bool IsBaseOn(BusinessItem value)
        {
            if (!value.Header.Exists(k => k.Name.EqualsICIC("BaseDocEntry")))
                return false;
            dynamic temp = value["BaseDocEntry"].ToString().Trim();
            int iTemp=0;
            int.TryParse(temp, out iTemp);
            return iTemp > 0;
        }
    }
}
