/*
 * Turns a raw scanner string into warehouse-document data: item codes, batch and serial numbers,
 * quantities, bins, warehouses, and the document line a scan should update. All methods share one
 * BarcodeDecoder instance. Most of them call Parse on the scanned value first and then read
 * decoded fields, so the decoder holds the result of the most recent parse. When the decoder can't
 * answer, lookups fall back to the WMS database, either through WarehouseExtensions helpers or
 * through SQL built by string interpolation with values passed through EscapeSqlValue. The
 * HandleScan methods write results into the given business item, while the FindLine methods report
 * line numbers through out parameters.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;

namespace CylaLia.WebAPI.Model.Scanner
{
    public partial class HelperScanner
    {
        /// <summary>
        /// Stateful decoder shared by every method: a getter returns fields from whatever Parse
        /// call ran last on this instance, so FindWhsCode and FindLineInDocumentWithContinue, which
        /// don't parse, read the state left by an earlier call.
        /// </summary>
        private BarcodeDecoder barcodeDecoder { get; set; }
        private WMSConnection WMSConnection { get; set; }
        /// <summary>
        /// Taken from the connection once in the constructor and used for the user-facing messages
        /// returned or thrown below.
        /// </summary>
        Translator _translator;

        public HelperScanner(BarcodeDecoder barcodeDecoder, WMSConnection WMSConnection)
        {
            this.barcodeDecoder = barcodeDecoder;
            this.WMSConnection = WMSConnection;
            _translator = WMSConnection.Translator();
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, for example
        /// A'B becomes A''B; a null input returns null.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Tries up to four lookups in order and stops at the first non-empty result: the decoded
        /// item-code identifier (with the card code), the whole raw scan, then the batch (AI_10)
        /// or, only if there is no batch, the AI_21 value.
        /// </summary>
        public string GetItemCode(string scannerValue, string cardCode = "")
        {
            barcodeDecoder.Parse(scannerValue);
            string itemCode = barcodeDecoder.GetItemCodeIdentifier();
            // Only this first lookup passes cardCode; every fallback below passes an empty string.
            string ret = (WMSConnection.GetItemCode(itemCode, cardCode));
            // Null and empty are both treated as "not found", so a fallback runs whenever the
            // previous lookup returned either.
            if (string.IsNullOrEmpty(ret))
                ret = (WMSConnection.GetItemCode(barcodeDecoder.RawData, ""));
            if (string.IsNullOrEmpty(ret))
            {
                // AI_10 wins when both identifiers are present; AI_21 is tried only when no batch
                // was decoded.
                if (barcodeDecoder.HasValue(SupportedApplicationIdentifier.AI_10))
                    ret = (WMSConnection.GetItemCode(barcodeDecoder.GetBatch(), ""));
                else if (barcodeDecoder.HasValue(SupportedApplicationIdentifier.AI_21))
                    ret = (WMSConnection.GetItemCode(barcodeDecoder.GetValue(SupportedApplicationIdentifier.AI_21), ""));
            }

            return ret;
        }

        /// <summary>
        /// Returns the decoded batch if there is one; otherwise returns the whole scanned text, but
        /// only when the database confirms it is a known batch number. If neither holds, the
        /// decoder's empty result is returned unchanged.
        /// </summary>
        public string GetBatchNumber(string scannerValue)
        {
            barcodeDecoder.Parse(scannerValue);
            string ret = barcodeDecoder.GetBatch();
            // The database check runs only when decoding gave nothing, so a decoded batch is
            // returned without being validated.
            if (string.IsNullOrEmpty(ret) && WarehouseExtensions.IsBatchNumber(WMSConnection, scannerValue))
                ret = scannerValue;
            return ret;
        }

        /// <summary>
        /// Same pattern as GetBatchNumber, but for serial numbers, checked with IsSerialNumber.
        /// </summary>
        public string GetSerialNumber(string scannerValue)
        {
            barcodeDecoder.Parse(scannerValue);
            string ret = barcodeDecoder.GetSerial();
            if (string.IsNullOrEmpty(ret) && WarehouseExtensions.IsSerialNumber(WMSConnection, scannerValue))
                ret = scannerValue;
            return ret;
        }

        public double GetQuantity(string scannerValue)
        {
            barcodeDecoder.Parse(scannerValue);
            return barcodeDecoder.GetQuantity();
        }

        public string GetBinOrWhsCode(string scannerValue)
        {
            barcodeDecoder.Parse(scannerValue);
            return barcodeDecoder.GetBinOrWhsCode();
        }

        public string GetSSCC(string scannerValue)
        {
            barcodeDecoder.Parse(scannerValue);
            return barcodeDecoder.GetSUSSCC();
        }

        /// <summary>
        /// Resolves a scan to a warehouse code and, where possible, a bin code, using OBIN and
        /// OWHS. The returned dictionary always has the keys WhsCode and BinCode, with empty
        /// strings for anything that was not found.
        /// </summary>
        public Dictionary<string, string> FindWhsCode(string scannerValue)
        {
            string whsCode = "";
            string barCode = "";
            string binCode = "";
            Dictionary<string, string> data = new Dictionary<string, string>();

            // Reads the decoder without parsing scannerValue, so the StandardBinCode check applies
            // to the scan parsed by an earlier call; if that value is absent, the raw scannerValue
            // is used.
            if (barcodeDecoder.HasValue(SupportedApplicationIdentifier.StandardBinCode))
            {
                barCode = barcodeDecoder.GetValue(SupportedApplicationIdentifier.StandardBinCode);
            }
            else
            {
                barCode = scannerValue;
            }

            string safeBarCode = EscapeSqlValue(barCode);
            // The bin branch runs only when exactly one OBIN row matches on bin code, bar code or
            // warehouse code. For example, a warehouse code shared by two bins gives a count of 2,
            // so it skips to the OWHS check below and returns that code with an empty BinCode.
            if (WMSConnection.ExecuteScalar<int>($"SELECT COUNT(*) FROM \"OBIN\" WHERE \"BinCode\" = N'{safeBarCode}' OR \"BarCode\" = N'{safeBarCode}' OR \"WhsCode\" = N'{safeBarCode}'") == 1)
            {
                // The three conditions both assign and test whsCode, trying BinCode, then BarCode,
                // then WhsCode. whsCode keeps the value of the last query that ran, and the empty
                // final branch exists only for that assignment. When the match is on bin code, the
                // scanned text itself becomes BinCode.
                if (!string.IsNullOrEmpty(whsCode = WMSConnection.ExecuteScalar<string>($"SELECT \"WhsCode\" FROM \"OBIN\" WHERE \"BinCode\" = N'{safeBarCode}'")))
                {
                    binCode = barCode;
                }
                else if (!string.IsNullOrEmpty(whsCode = WMSConnection.ExecuteScalar<string>($"SELECT \"WhsCode\" FROM \"OBIN\" WHERE \"BarCode\" = N'{safeBarCode}'")))
                {
                    // A bar-code match is translated back to the real bin code, limited to the
                    // warehouse just found.
                    binCode = WMSConnection.ExecuteScalar<string>($"SELECT \"BinCode\" FROM \"OBIN\" WHERE \"BarCode\" = N'{safeBarCode}' AND \"WhsCode\" = '{EscapeSqlValue(whsCode)}'");
                }
                else if (!string.IsNullOrEmpty(whsCode = WMSConnection.ExecuteScalar<string>($"SELECT \"WhsCode\" FROM \"OBIN\" WHERE \"WhsCode\" = N'{safeBarCode}'")))
                {
                }
            }
            else if (WMSConnection.ExecuteScalar<int>($"SELECT COUNT(*) FROM \"OWHS\" WHERE \"WhsCode\" = '{safeBarCode}'") == 1)
                whsCode = barCode;

            // Reached from every branch, so callers can index both keys without checking whether
            // they exist.
            data.Add("WhsCode", whsCode);
            data.Add("BinCode", binCode);
            return data;
        }

        /// <summary>
        /// Parses the scan and prefers a decoded StandardBinCode over the raw data. It checks for a
        /// bin first and a warehouse second, and returns null when the scan is neither.
        /// </summary>
        public Warehouse GetWarehouse(string scannerValue)
        {
            WMSConnection oCompany = WMSConnection;
            Warehouse warehouse = new Warehouse();
            barcodeDecoder.Parse(scannerValue);
            string barCode = "";
            if (barcodeDecoder.HasValue(SupportedApplicationIdentifier.StandardBinCode))
                barCode = barcodeDecoder.GetValue(SupportedApplicationIdentifier.StandardBinCode);
            else barCode = barcodeDecoder.RawData;

            // For a bin, the bin's AbsEntry is used to find its warehouse and the warehouse name.
            // WhsName is formatted as "bin: warehouse name", so bin A-01 in a warehouse named Main
            // gives "A-01: Main".
            if (WarehouseExtensions.IsBinCode(WMSConnection, barCode))
            {

                int binAbsEntry = WarehouseExtensions.BinAbsEntry(oCompany, barCode, "");
                string whsCode = WarehouseExtensions.WhsCode(oCompany, binAbsEntry);
                string whsName = WarehouseExtensions.WhsName(oCompany, whsCode);
                warehouse.WhsName = string.Format("{0}: {1}", barCode, whsName);
                warehouse.WhsCode = whsCode;
                warehouse.BinCode = barCode;
                warehouse.BinAbsEntry = WarehouseExtensions.BinAbsEntry(oCompany, barCode, "");
                return warehouse;
            }
            else if (WarehouseExtensions.IsWarehouse(WMSConnection, barCode))
            {
                string whsName = WarehouseExtensions.WhsName(oCompany, barCode);
                warehouse.WhsCode = barCode;
                warehouse.WhsName = string.Format("{0}: {1}", barCode, whsName);
                return warehouse;
            }

            return null;
        }

        /// <summary>
        /// Fills DistNumber, BinAbsEntry and Quantity on a batch line from one scan. It returns
        /// "OK", or throws with a translated message when the batch is not known.
        /// </summary>
        public string HandleScanBatchItem(BusinessItem.BusinessItem parent, BusinessItem.BusinessItem value, string scannerValue)
        {
            string whsCode = value["WhsCode"];
            string itemCode = value["ItemCode"];


            barcodeDecoder.Parse(scannerValue);
            // A decoded AI_10 batch is used as it is; the raw scan is used only if the database
            // knows it as a batch.
            if (barcodeDecoder.HasValue(SupportedApplicationIdentifier.AI_10))
                value["DistNumber"] = barcodeDecoder.GetBatch();
            else
            {
                if (WarehouseExtensions.IsBatchNumber(WMSConnection, barcodeDecoder.RawData))
                    value["DistNumber"] = barcodeDecoder.RawData;
            }

            // If the raw scan equals the line's item code (compared with EqualsICIC), any batch
            // set above is cleared, so scanning the item barcode itself is not taken as a batch.
            if (!string.IsNullOrEmpty(itemCode) && itemCode.EqualsICIC(barcodeDecoder.RawData))
                value["DistNumber"] = string.Empty;

            // GetWarehouse parses the same scannerValue again, so the decoder still holds this
            // scan when GetQuantity is read below. A bin scan sets BinAbsEntry; a plain warehouse
            // scan leaves it untouched.
            Warehouse warehouse = GetWarehouse(scannerValue);
            if (warehouse != null && !string.IsNullOrEmpty(warehouse.BinCode))
            {
                value["BinAbsEntry"] = warehouse.BinAbsEntry;
            }

            // Validation runs only when the line has a DistNumber property with a value. An
            // unknown batch throws before the stock quantity is selected or ShowBatchQueue is
            // changed.
            if (value.Header.Exists(prp => prp.Name.Equals("DistNumber")) && !string.IsNullOrEmpty(value["DistNumber"]))
            {
                string dist = value["DistNumber"];
                if (!WarehouseExtensions.IsBatchNumber(WMSConnection, dist))
                    throw new Exception(_translator.Translate("Incorrect BatchNumber") + $" \"{dist}\"");
                CylaLia.WebAPI.Tools.ControllerTools.Common.Manager.SelectStockQtyForBatch(WMSConnection, value, parent, true);
                value["ShowBatchQueue"] = false;
            }
            // A decoded quantity that is zero or less leaves Quantity as it was.
            if (barcodeDecoder.GetQuantity() > 0)
            {
                // The decoded quantity is capped at StockQuantity when the line has one; for
                // example, stock 5 and a scanned 8 give Quantity 5.
                if (value.Header.Exists(prp => prp.Name.Equals("StockQuantity")))
                    value.Header["Quantity"] = (value.Header["StockQuantity"] < barcodeDecoder.GetQuantity()) ? value.Header["StockQuantity"] : barcodeDecoder.GetQuantity();
                else value.Header["Quantity"] = barcodeDecoder.GetQuantity();
            }
            return "OK";
        }

        /// <summary>
        /// Applies an AI_30 quantity and, in bin-enabled warehouses, resolves the bin holding the
        /// item. It returns "OK" or a translated "no such item" message, so callers must compare
        /// the result with "OK".
        /// </summary>
        public string HandleScanNonItem(BusinessProperties value, string scannerValue)
        {
            double quantity = 0;

            string whsCode = value["WhsCode"];
            string itemCode = value["ItemCode"];


            barcodeDecoder.Parse(scannerValue);
            if (barcodeDecoder.HasValue(SupportedApplicationIdentifier.AI_30))
            {
                // A value that fails to parse leaves quantity at 0, and the check below then skips
                // writing Quantity.
                double.TryParse(barcodeDecoder.GetValue(SupportedApplicationIdentifier.AI_30), out quantity);
            }

            if (quantity > 0)
                value["Quantity"] = quantity;

            // Warehouses without bins skip bin handling entirely and return "OK".
            if (WarehouseExtensions.BinEnabled(WMSConnection, whsCode))
            {
                int count = WarehouseExtensions.CountBinWhereItemInWhs(WMSConnection, itemCode, whsCode);

                // The count of bins holding the item chooses the outcome: 0 returns the message,
                // more than 1 asks the user to pick a bin, and exactly 1 is resolved
                // automatically.
                if (count == 0)
                {
                    return string.Format(_translator.Translate("There is no such item '{0}' on warehouse '{1}'"), itemCode, whsCode);
                }
                else if (count > 1)
                {
                    // couldnt restolve binAbsEntry // bin selection is required
                    value["ShowBinSelection"] = true;
                }
                else
                {
                    #region  Not defined Binidentification                     

                    // With exactly one bin counted, this takes the AbsEntry of a bin that has a
                    // positive on-hand quantity of the item in this warehouse, then loads that
                    // bin's stock into StockQuantity.
                    int absEntry = WMSConnection.ExecuteScalar<int>($"SELECT T0.\"AbsEntry\" FROM \"OBIN\" T0 INNER JOIN \"OIBQ\" T1 ON T0.\"AbsEntry\" = T1.\"BinAbs\" WHERE T1.\"WhsCode\" = '{EscapeSqlValue(whsCode)}' AND T1.\"ItemCode\" = N'{EscapeSqlValue(itemCode)}' AND T1.\"OnHandQty\" > 0 ");
                    value["BinAbsEntry"] = absEntry;
                    value["ShowBinSelection"] = false;
                    value["StockQuantity"] = WarehouseExtensions.ItemOnHandQuantityForBin(WMSConnection, absEntry, itemCode, 1d, false);
                    #endregion
                }
            }

            return "OK";
        }

        /// <summary>
        /// Same bin resolution as HandleScanNonItem, with the same "OK" or message results, but it
        /// reads no quantity from the scan.
        /// </summary>
        public string HandleScanSerialItem(BusinessProperties value, string scannerValue)
        {

            string whsCode = value["WhsCode"];
            string itemCode = value["ItemCode"];


            barcodeDecoder.Parse(scannerValue);

            if (WarehouseExtensions.BinEnabled(WMSConnection, whsCode))
            {
                int count = WarehouseExtensions.CountBinWhereItemInWhs(WMSConnection, itemCode, whsCode);

                if (count == 0)
                {
                    return string.Format(_translator.Translate("There is no such item '{0}' on warehouse '{1}'"), itemCode, whsCode);
                }// couldnt restolve binAbsEntry // bin selection is required
                else if (count > 1)
                {
                    value["ShowBinSelection"] = true;
                }
                else
                {
                    #region  Not defined Binidentification                     
                    int absEntry = WMSConnection.ExecuteScalar<int>($"SELECT T0.\"AbsEntry\" FROM \"OBIN\" T0 INNER JOIN \"OIBQ\" T1 ON T0.\"AbsEntry\" = T1.\"BinAbs\" WHERE T1.\"WhsCode\" = '{EscapeSqlValue(whsCode)}' AND T1.\"ItemCode\" = N'{EscapeSqlValue(itemCode)}' AND T1.\"OnHandQty\" > 0 ");
                    value["BinAbsEntry"] = absEntry;
                    value["ShowBinSelection"] = false;
                    value["StockQuantity"] = WarehouseExtensions.ItemOnHandQuantityForBin(WMSConnection, absEntry, itemCode, 1d, false);

                    #endregion
                }
            }

            return "OK";
        }

        /// <summary>
        /// Chooses the document line a scan should edit and reports its WMSLineNum through the out
        /// parameter, which is -1 when no line is chosen. It returns a response only when several
        /// lines are possible and the user must pick one; otherwise it returns null.
        /// </summary>
        public HttpResponseMessage FindLineInDocument(BusinessItem.BusinessItem parent, string itemCode, out int wmsLineNum, string whsCode = "", string batchNumber = "", string serialNumber = "", string uom = "", bool uomMustEqual = false)
        {
            wmsLineNum = -1;
            // When no warehouse is given, a batch narrows it to the warehouses that hold the batch
            // and also appear on the document's lines, but only when exactly one such warehouse
            // remains. Otherwise a serial number decides the warehouse.
            if (string.IsNullOrEmpty(whsCode) && !string.IsNullOrEmpty(batchNumber))
            {
                // Lines are taken from parent.Childs[0], so the parent must have at least one
                // child collection.
                List<SimpleBusinessItem> warehouseList = WarehouseExtensions.GetWarehouseListForBatchNumber(WMSConnection, itemCode, batchNumber).Where(prp => parent.Childs[0].Properties.Exists((pr) => pr.Properties["WhsCode"].Equals(prp.Header["WhsCode"], StringComparison.InvariantCultureIgnoreCase))).ToList();
                if (warehouseList.Count == 1)
                    whsCode = warehouseList[0].Header["WhsCode"];
            }
            else if (string.IsNullOrEmpty(whsCode) && !string.IsNullOrEmpty(serialNumber))
            {
                whsCode = WarehouseExtensions.GetWarehouseForSerialNumber(WMSConnection, itemCode, serialNumber);

            }
            IEnumerable<SubBusinessItemContainer> lines;
            // Lines are matched on item code, ignoring case, and also on warehouse when one is
            // known. The query is lazy and is evaluated again by each Count and FirstOrDefault
            // below.
            if (!string.IsNullOrEmpty(whsCode))
                lines = parent.Childs[0].Properties
                    .Where(prp =>
                        prp.Properties.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)
                        && prp.Properties.GetValue<string>("WhsCode").Equals(whsCode, StringComparison.InvariantCultureIgnoreCase));
            else
                lines = parent.Childs[0].Properties
                    .Where(prp =>
                        prp.Properties.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
            // No matching line returns null with wmsLineNum still -1.
            if (lines.Count() == 0) return null;
            else if (!string.IsNullOrEmpty(uom))
            {
                bool isBasedOn = CylaLia.WebAPI.Tools.ControllerTools.Common.Manager.IsBasedOn(parent);
                // With a unit of measure, the preferred line has that UoM and either has no base
                // document (BaseDocEntry -1) or is not yet completed.
                var item = lines.FirstOrDefault(prp => prp.Properties.GetValue<string>("UoM").Equals(uom, StringComparison.InvariantCultureIgnoreCase) &&
                                                       (prp.Properties["BaseDocEntry"] == -1 || prp.Properties.GetValue<string>("Completed").Equals("0")));
                // For a document based on another, a missing UoM match falls back to the first
                // matching line regardless of UoM.
                if (isBasedOn)
                {
                    if (item == null)
                    {
                        wmsLineNum = lines.FirstOrDefault().GetValue<int>("WMSLineNum");
                        return null;
                    }
                }
                // With uomMustEqual, a missing UoM match ends with -1 even when only one line
                // matches the item. In this UoM branch, several candidates with no match also give
                // -1 and no response is returned.
                if (uomMustEqual && item == null)
                {
                    wmsLineNum = -1;
                    return null;
                }
                else if (item != null)
                {
                    wmsLineNum = item.GetValue<int>("WMSLineNum");
                    return null;
                }
                else if (lines.Count() == 1)
                {
                    wmsLineNum = lines.First().GetValue<int>("WMSLineNum");
                    return null;
                }
                else return null;
            }
            else
            {
                var item = lines.FirstOrDefault(prp => prp.Properties.GetValue<string>("Completed").Equals("0"));
                if (item != null)
                {
                    wmsLineNum = item.GetValue<int>("WMSLineNum");
                    return null;
                }
                else if (lines.Count() == 1)
                {
                    wmsLineNum = lines.First().GetValue<int>("WMSLineNum");
                    return null;
                }
                else return ResponseTools.GetOptionsSelectLineItemToEditResponse(lines, WMSConnection.Translator());

            }
        }

        /// <summary>
        /// Variant of FindLineInDocument that uses each line's Confirmed flag and can return a
        /// selection response that offers the preferred line. dontAsk suppresses the prompt only
        /// when a line can be chosen without it.
        /// </summary>
        public HttpResponseMessage FindLineInDocumentWithContinue(BusinessItem.BusinessItem parent, string itemCode, out int wmsLineNum, string whsCode = "", string batchNumber = "", string serialNumber = "", string uom = "", bool dontAsk = false)
        {
            wmsLineNum = -1;
            if (string.IsNullOrEmpty(whsCode) && !string.IsNullOrEmpty(batchNumber))
            {
                List<SimpleBusinessItem> warehouseList = WarehouseExtensions.GetWarehouseListForBatchNumber(WMSConnection, itemCode, batchNumber).Where(prp => parent.Childs[0].Properties.Exists((pr) => pr.Properties["WhsCode"].Equals(prp.Header["WhsCode"], StringComparison.InvariantCultureIgnoreCase))).ToList();
                if (warehouseList.Count == 1)
                    whsCode = warehouseList[0].Header["WhsCode"];
            }
            else if (string.IsNullOrEmpty(whsCode) && !string.IsNullOrEmpty(serialNumber))
            {
                whsCode = WarehouseExtensions.GetWarehouseForSerialNumber(WMSConnection, itemCode, serialNumber);

            }
            IEnumerable<SubBusinessItemContainer> lines;
            if (!string.IsNullOrEmpty(whsCode))
                lines = parent.Childs[0].Properties
                    .Where(prp =>
                        prp.Properties.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)
                        && prp.Properties.GetValue<string>("WhsCode").Equals(whsCode, StringComparison.InvariantCultureIgnoreCase));
            else
                lines = parent.Childs[0].Properties
                    .Where(prp =>
                        prp.Properties.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));

            if (lines.Count() == 0)
                return null;
            else
            {

                // With several candidates, a CustomDecoderAdditionalIdentifiers.AI_1 value from
                // the decoder's last parse narrows the lines to those whose ExtraFieldOne or
                // ExtraFieldTwo contains it. If no line matches, the unfiltered set is kept.
                if (lines.Count() > 1 && barcodeDecoder.HasValue(CustomDecoderAdditionalIdentifiers.AI_1))
                {
                    string filterMultipleResultsBy = barcodeDecoder.GetValue(CustomDecoderAdditionalIdentifiers.AI_1);
                    if (! string.IsNullOrEmpty(filterMultipleResultsBy))
                    {
                        var ret = lines.Where(prp => prp.Properties.GetValue<string>("ExtraFieldOne").Contains(filterMultipleResultsBy) || prp.Properties.GetValue<string>("ExtraFieldTwo").Contains(filterMultipleResultsBy));
                        if (ret != null && ret.Count() > 0)
                            lines = ret;
                    }
                }


                // Gives every line of the document without a Confirmed property the value "0", so
                // each line has a Confirmed value before the comparisons below; this writes to the
                // parent, not only to the candidates.
                parent.Childs[0].Properties.Where(k => !k.Properties.Exists(z => z.Name.EqualsICIC("Confirmed"))).ToList().ForEach(w => w["Confirmed"] = "0");

                if (!string.IsNullOrEmpty(uom))
                {
                    // The preferred line has a matching UoM and Confirmed "1" or "2".
                    var item = lines.FirstOrDefault(prp => prp.Properties.GetValue<string>("UoM").Equals(uom, StringComparison.InvariantCultureIgnoreCase) && (prp.GetValue<string>("Confirmed").Equals("1") || prp.GetValue<string>("Confirmed").Equals("2")));
                    // answer means the user should be asked. That happens when dontAsk is off,
                    // more than one line matches, and either no line is preferred or the preferred
                    // one is both completed and confirmed "1".
                    bool answer = !dontAsk && lines.Count() > 1 && (item == null || (item.GetValue<string>("Completed").Equals("1") && item.GetValue<string>("Confirmed").Equals("1")));
                    if (!answer && item != null)
                    {
                        wmsLineNum = item.GetValue<int>("WMSLineNum");
                        return null;
                    }
                    else if (!answer && lines.Count() == 1)
                    {
                        // Example of the fall-through: dontAsk true, two lines, none confirmed.
                        // answer is false, there is no preferred line, and the count is not 1, so
                        // the selection response is still returned with a null preferred line.
                        wmsLineNum = lines.First().GetValue<int>("WMSLineNum");
                        return null;
                    }
                    else return ResponseTools.GetOptionsSelectLineItemToEditResponseWithContinue(lines, item, WMSConnection.Translator());
                }
                else
                {
                    // Same selection without a UoM filter: the first line with Confirmed "1" or
                    // "2" is preferred.
                    var item = lines.FirstOrDefault(prp => prp.GetValue<string>("Confirmed").Equals("1") || prp.GetValue<string>("Confirmed").Equals("2"));
                    bool answer = !dontAsk && lines.Count() > 1 && (item == null || (item.GetValue<string>("Completed").Equals("1") && item.GetValue<string>("Confirmed").Equals("1")));
                    if (!answer && item != null)
                    {
                        wmsLineNum = item.GetValue<int>("WMSLineNum");
                        return null;
                    }
                    else if (!answer && lines.Count() == 1)
                    {
                        wmsLineNum = lines.First().GetValue<int>("WMSLineNum");
                        return null;
                    }
                    else return ResponseTools.GetOptionsSelectLineItemToEditResponseWithContinue(lines, item, WMSConnection.Translator());

                }
            }
        }

        /// <summary>
        /// Collects every matching line instead of choosing one. It writes their WMSLineNums into
        /// the out string and returns null on every path.
        /// </summary>
        public HttpResponseMessage FindLinesInDocument(BusinessItem.BusinessItem parent, string itemCode, out string wmsLineNums, string whsCode = "", string batchNumber = "", string serialNumber = "", string uom = "")
        {
            wmsLineNums = string.Empty;

            if (string.IsNullOrEmpty(whsCode) && !string.IsNullOrEmpty(batchNumber))
            {
                List<SimpleBusinessItem> warehouseList = WarehouseExtensions.GetWarehouseListForBatchNumber(WMSConnection, itemCode, batchNumber).Where(prp => parent.Childs[0].Properties.Exists((pr) => pr.Properties["WhsCode"].Equals(prp.Header["WhsCode"], StringComparison.InvariantCultureIgnoreCase))).ToList();
                if (warehouseList.Count == 1)
                    whsCode = warehouseList[0].Header["WhsCode"];
            }
            else if (string.IsNullOrEmpty(whsCode) && !string.IsNullOrEmpty(serialNumber))
            {
                whsCode = WarehouseExtensions.GetWarehouseForSerialNumber(WMSConnection, itemCode, serialNumber);

            }
            IEnumerable<SubBusinessItemContainer> lines;
            if (!string.IsNullOrEmpty(whsCode))
                lines = parent.Childs[0].Properties
                    .Where(prp =>
                        prp.Properties.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)
                        && prp.Properties.GetValue<string>("WhsCode").Equals(whsCode, StringComparison.InvariantCultureIgnoreCase));
            else
                lines = parent.Childs[0].Properties
                    .Where(prp =>
                        prp.Properties.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
            // Unlike FindLineInDocument, the UoM here is a strict filter, so lines with another
            // unit are dropped.
            if (!string.IsNullOrEmpty(uom))
                lines = lines.Where(prp => prp.Properties.GetValue<string>("UoM").Equals(uom, StringComparison.InvariantCultureIgnoreCase));
            if (lines.Count() == 0) return null;
            else
            {
                wmsLineNums = string.Join(",", lines.Select(prp => prp.GetValue<int>("WMSLineNum")).ToList());
                return null;
            }
        }
    }
}
