/*
 * Handles a barcode scan on a pick-and-pack document: it decodes the raw scan and takes an item
 * code, batch, UoM, bin and SU code from it. A scanned SU goes down the SU path. If the SU is
 * unavailable but already on the document, the document switches to area mode and is returned. If
 * the SU is available, an existing-SU workflow starts. Otherwise the pick-list rows for item and
 * batch are queried, and the document lines are narrowed by UoM, batch, bin and a custom
 * identifier. A single remaining line passes checkpoint validation and the batch queue before
 * ActionDoWithLine applies it; several remaining lines produce a line-selection response instead.
 */
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.BatchManager;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Managers;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : Base.BaseController
    {
        #region HttpPut
        /// <summary>
        /// scannerValue is only the batch filter of the pick-list query below. When
        /// scannerAdditionalInfo is given it is parsed as a WMS line number, so it must be numeric.
        /// </summary>
        [HttpPut, Route("api/pickandpack/scanner"), SupportedScanningSegments("ItemCode", "BatchNumber", "SerialNumber", "BinOrWhs", "Quantity")]
        public HttpResponseMessage Scanner(Model.Placeholders.ScannerPlaceholder scannerData,
             string scannerValue = "",
             string scannerAdditionalInfo = "",
             bool ignoreQuestion = false, string printerName = "")
        {
            // Only the unavailable-SU branch sends this response; every other path returns a
            // response built elsewhere.
            var response = new HttpResponseMessage(HttpStatusCode.OK);

            var localization = Connection;
            var scanner = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);

            var helperScanner = new HelperScanner(scanner, localization);
            // Parsing has to happen before the reads of scanner.RawData, GetQuantity,
            // GetBinOrWhsCode and HasValue below.
            scanner.Parse(new string(scannerData.ScannerData.RawData));

            var businessItem = scannerData.BusinessItem;
            var cardCode = (string)businessItem["CardCode"];
            var documentEntry = (string)businessItem["DocEntry"];
            var itemCode = helperScanner.GetItemCode(scannerData.ScannerData.RawDataString, cardCode);
            int itemUomGroupEntry = ItemsExtensions.GetItemUomGroupEntry(Connection, itemCode);
            string uomFromScannedGTIN = string.Empty;
            // A negative group entry means the item has no UoM group, so uomFromScannedGTIN stays
            // empty and the UoM filter later does nothing.
            if(itemUomGroupEntry > -1)
                uomFromScannedGTIN = ItemsExtensions.GetItemUomCodeFromUomBarcode(localization, itemCode, scanner.RawData, itemUomGroupEntry);
            string distNumber = "";
            double quantity = scanner.GetQuantity();
            var hideSu = businessItem["HideSU"];
            var binOrWhsCode = scanner.GetBinOrWhsCode();

            #region CatchWeightItem
            // A catch weight item is refused only while the header has EnableArea set, that is
            // while lines go into an SU.
            if (!string.IsNullOrEmpty(itemCode))
                if (ItemsExtensions.IsCatchWeightItem(localization, itemCode))
                    if (businessItem.Header.GetValue<bool>("EnableArea"))
                        return ResponseTools.GetErrorResponse(Translator.Translate("Adding Catch Weight item to SU is forbidden"));

            #endregion

            #region PrepareScannerData
            if (scanner.HasValue(SupportedApplicationIdentifier.BatchNumber))
                distNumber = scanner.GetBatch();
            // The item code is resolved in order: helper result, then raw scan data, then the
            // decoded batch number.
            if (string.IsNullOrEmpty(itemCode))
                itemCode = ItemsExtensions.GetItemCode(localization, scanner.RawData, string.Empty);
            if (string.IsNullOrEmpty(itemCode))
                if (scanner.HasValue(SupportedApplicationIdentifier.BatchNumber))
                {
                    itemCode = ItemsExtensions.GetItemCode(localization, distNumber, string.Empty);
                    // The decoded batch then replaces the caller's scannerValue as the DistNumber
                    // filter of the pick-list query.
                    scannerValue = distNumber;
                }
            // Raw data that is itself a known batch number serves as the batch when the barcode
            // carried none.
            if (string.IsNullOrEmpty(distNumber))
                if (WarehouseExtensions.IsBatchNumber(localization, scanner.RawData))
                    distNumber = scanner.RawData;
            #endregion

            string sscc = string.Empty;
            string susscc = string.Empty;
            // With HideSU set, sscc stays empty and the whole SU section is skipped.
            if (!hideSu)
            {
                #region SSCC
                sscc = LicensePlateManager.GetSUCodeFromScanner(scanner, scanner.RawData, localization, true);

                susscc = Decoder.GetSUSSCC();
                // If the decoder's SSCC matches an SU already on the document, that SU's own
                // SUCode wins over the code read from the scanner.
                var su = businessItem.LicensePlates.FirstOrDefault(s => s["SSCC"].Equals(susscc, StringComparison.InvariantCultureIgnoreCase));
                if (su != null)
                {
                    sscc = (string)su["SUCode"];
                }
                #endregion SSCC
            }

            #region AddExistingSU
            if (!String.IsNullOrEmpty(sscc))
            {
                // An SU counts as available only if it exists and is also free for the operation.
                // Failing either check takes the first branch.
                var suAvailable = LicensePlateManager.SUExists(localization, sscc, true, false, false) && LicensePlateManager.IsSUAvailbleForOperation(localization, sscc, false);
                if (!suAvailable)
                {
                    // If the unavailable SU is not on the document either, nothing is returned
                    // here and the scan continues as an item scan.
                    var scannedSU = DocumentsTools.FindLicencePlate(businessItem, sscc);
                    if (scannedSU != null)
                    {
                        // The document switches to area mode on the scanned SU. Its weights are
                        // reset to zero and its header is copied so the configured new-SU header
                        // values can be loaded from it.
                        businessItem["EnableArea"] = true;
                        businessItem["UseArea"] = true;
                        businessItem["EnableAreaCode"] = sscc;
                        scannedSU["ShowUDF"] = false;
                        scannedSU["NetWgt"] = 0f;
                        scannedSU["GrossWgt"] = 0f;

                        SubBusinessItemContainer properties = new SubBusinessItemContainer();
                        properties.Properties.AddRange(scannedSU.Header);

                        var transaction = (TransactionWMS)businessItem.Header.GetValue<int>("TransactionWMS");
                        NewSUHeaderConfigReader.LoadNewSUHeaderValueToHeader(transaction, businessItem, properties, Connection, scannedSU.UserFields);
                        // A default area caption, e.g. "SU: ABC123", is set only when the header
                        // config left AreaInfo empty.
                        if (string.IsNullOrEmpty((string)businessItem["AreaInfo"]))
                            businessItem["AreaInfo"] = string.Format("SU: {0}", sscc);
                        response.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(businessItem, new JsonMediaTypeFormatter());
                        return response;
                    }
                }
                else
                {
                    var suLine = DocumentsTools.FindLicencePlate(businessItem, sscc);
                    if (suLine != null)
                    {
                        // The workflow starts on the master SU of the scanned one, not on the
                        // scanned SU itself.
                        var masterSU = DocumentsTools.GetMasterLicensePlate(businessItem.LicensePlates, sscc);
                        dynamic response1 = StartExistingSUWorkflow(businessItem, masterSU["SUCode"], null);
                        return response1;
                    }
                    else
                    {
                        return ScannerAddExistingSU(localization, businessItem, sscc);
                    }
                }
            }
            #endregion AddExistingSU

            #region WhereClause
            string whereClause = "";
            // Without a document entry the query searches pick lists of all documents for the item
            // and batch.
            if (string.IsNullOrEmpty(documentEntry))
            {
                whereClause = string.Format(@"SELECT
T0.""AbsEntry"",
T0.""PickEntry"" 
FROM ""PKL2"" T0
INNER JOIN ""OBTN"" T1 on T0.""SnBEntry"" = T1.""AbsEntry""
WHERE T0.""ItemCode"" = '{0}' AND T1.""DistNumber"" = '{1}' ", EscapeSqlLiteral(itemCode), EscapeSqlLiteral(scannerValue));
            }
            else
            {
                int documentEntryNumber;
                // A non-numeric DocEntry leaves documentEntryNumber at 0.
                int.TryParse(documentEntry, out documentEntryNumber);
                whereClause = string.Format(@"SELECT
T0.""AbsEntry"",
T0.""PickEntry"" 
FROM ""PKL2"" T0
INNER JOIN ""OBTN"" T1 on T0.""SnBEntry"" = T1.""AbsEntry""
WHERE T0.""AbsEntry"" = {0} AND T0.""ItemCode"" = '{1}' AND T1.""DistNumber"" = '{2}' ", documentEntryNumber, EscapeSqlLiteral(itemCode), EscapeSqlLiteral(scannerValue));
            }
            int items = 0;
            // items receives the row count. Only exactly one row lets the line be matched directly
            // by pick entry; zero or several rows fall through to the filtering branch.
            List<SimpleBusinessItem> pickLines = localization.ExecuteList(whereClause, ref items);
            #endregion

            #region PickLogic

            if (!string.IsNullOrEmpty(itemCode))
            {
                if (businessItem.Childs != null && businessItem.Childs.Count > 0)
                {
                    SubBusinessItemContainer properties = null;
                    #region OneSelected
                    if (items == 1)
                    {
                        // The document line must match the item and both the pick list AbsEntry
                        // and PickEntry of the single query row. If none matches, properties stays
                        // null and the error below is returned.
                        properties = businessItem.Childs[0].Properties.FirstOrDefault(pr => pr.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)
                        && pr.Properties["PickAbsEntry"] == pickLines[0].Header["AbsEntry"]
                        && pr.Properties["PickLineNum"] == pickLines[0].Header["PickEntry"]);
                    }
                    #endregion OneSelected
                    else
                    {
                        List<SubBusinessItemContainer> WMSLineList = null;
                        // Without additional info the candidates are all lines of the item. With
                        // it, the candidate is the line with that WMS line number, whatever its
                        // item.
                        if (string.IsNullOrEmpty(scannerAdditionalInfo))
                            WMSLineList = businessItem.Childs[0].Properties.Where(pr => pr.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)).ToList()
                                .OrderBy(k => k["WMSLineNum"]).ToList();
                        else
                            WMSLineList = businessItem.Childs[0].Properties.Where(pr => pr.Properties["WMSLineNum"] == int.Parse(scannerAdditionalInfo)).ToList()
                                .OrderBy(k => k["WMSLineNum"]).ToList();

                        #region FilterListForUoM
                        // Unlike the batch and bin steps, the UoM filter keeps its result even
                        // when empty. An empty list then ends in the "Cannot add items" error.
                        if (WMSLineList.Count > 1)
                        {
                            if (!string.IsNullOrEmpty(uomFromScannedGTIN))
                                WMSLineList = WMSLineList.Where(pr => pr.Properties["UoM"].Equals(uomFromScannedGTIN, StringComparison.InvariantCultureIgnoreCase)).ToList()
                                    .OrderBy(k => k["WMSLineNum"]).ToList();
                        }

                        if (!string.IsNullOrEmpty(distNumber))
                        {
                            if (WMSLineList.Count > 1)
                            {
                                // Lines holding a sub-line with the scanned batch are preferred;
                                // if none holds it, the list is left unchanged.
                                var orderByDistNumber = WMSLineList.Where(k => k.SubLines.Any(w => w.GetValue<string>("DistNumber").EqualsICIC(distNumber))).ToList();
                                if (orderByDistNumber.Any()) WMSLineList = orderByDistNumber;
                            }
                        }

                        if (!string.IsNullOrEmpty(binOrWhsCode) && WMSLineList.Count > 1)
                        {
                            // The bin filter runs only for a resolvable bin (entry 0 or above) and
                            // keeps the list unchanged when no line sits in that bin.
                            int binAbsEntry = WarehouseExtensions.BinAbsEntry(localization, binOrWhsCode, string.Empty);
                            if (binAbsEntry >= 0)
                            {
                                List<SubBusinessItemContainer> binOrderedWMSLineList = WMSLineList.Where(k => k.GetValue<int>("PKL2BinAbs") == binAbsEntry).ToList();
                                if (binOrderedWMSLineList.Count > 0)
                                {
                                    WMSLineList = binOrderedWMSLineList;
                                }
                            }
                        }
                        #endregion

                        // Example: three lines of the item; the UoM filter keeps two; the batch
                        // matches one, so that line is used without asking.
                        if (WMSLineList.Count > 1)
                        {
                            if (scanner.HasValue(CustomDecoderAdditionalIdentifiers.Custom1))
                            {
                                string filterMultipleResultsBy = scanner.GetValue(CustomDecoderAdditionalIdentifiers.Custom1);
                                if (!string.IsNullOrEmpty(filterMultipleResultsBy))
                                {
                                    // The custom identifier picks a line only when exactly one
                                    // line contains it in ExtraFieldOne or ExtraFieldTwo.
                                    IEnumerable<SubBusinessItemContainer> filteredLines = WMSLineList.Where((prp) => prp.Properties.GetValue<string>("ExtraFieldOne").Contains(filterMultipleResultsBy) || prp.Properties.GetValue<string>("ExtraFieldTwo").Contains(filterMultipleResultsBy));
                                    if (filteredLines != null && filteredLines.Count() == 1)
                                        properties = filteredLines.FirstOrDefault();
                                }
                            }
                            // Still ambiguous: the client is sent the remaining lines to choose
                            // from, and the choice can come back through scannerAdditionalInfo.
                            if (properties == null) return ResponseTools.GetOptionsSelectLineItemToEditResponseInPickList(WMSLineList, Translator);
                        }
                        else
                        {
                            // One line yields that line; an empty list yields null and the error
                            // below.
                            properties = WMSLineList.FirstOrDefault();
                        }
                    }
                    if (properties != null)
                    {
                        #region PickLogicContinue
                        var checkPointValidationManager = CheckPointValidationManager.Manager;
                        // Checkpoint validation runs before the batch queue check, and both run
                        // before ActionDoWithLine changes the line.
                        checkPointValidationManager.ExecuteValidation(Connection, Request, (TransactionWMS)businessItem["TransactionWMS"], CheckPointTypeEnum.AddLineFromItemEntry, businessItem, null, properties, businessItem.UserFields);
                        BatchManagerMessage batchResponse = BatchManager.Manager.CheckBatchQueue(Connection, businessItem, null, TransactionWMS.PickAndPack, itemCode, distNumber, ignoreQuestion, properties["WhsCode"], "");
                        // A message from the batch queue, such as a question, stops the scan here.
                        // Passing ignoreQuestion on the next call lets the batch manager decide
                        // differently.
                        if (batchResponse.StatusReturnMessage)
                            return batchResponse.MessageReturn;
                        else
                            return ActionDoWithLine(localization, businessItem, properties, scanner, scannerAdditionalInfo, scannerData.ScannerData.RawDataString, string.Empty);
                        #endregion
                    }
                    else
                    {
                        return ResponseTools.GetErrorResponse("Cannot add items in pick and pack");
                    }
                }
                else
                {
                    return ResponseTools.GetErrorResponse("Cannot add items in pick and pack");
                }
            }
            else
            {
                return ResponseTools.GetErrorResponse("Item not found");
            }
            #endregion
        }
        #endregion

        /// An available SU that the pick list does not hold yet: the existing-SU wizard opens on it.
        private HttpResponseMessage ScannerAddExistingSU(WMSConnection conn, Model.BusinessItem.BusinessItem businessItem, string suCode) =>
            StartExistingSUWorkflow(businessItem, suCode, businessItem["WhsCode"]);

        /// <summary>
        /// Makes a value usable inside a single-quoted SQL literal by doubling each quote, e.g.
        /// AB'12 becomes AB''12. Null becomes an empty literal.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }
    }
}
