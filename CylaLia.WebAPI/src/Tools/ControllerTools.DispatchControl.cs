/*
 * Turns one document line into dispatch-control sub-lines and answers quantity and storage-unit
 * questions for dispatch control. FillLineDetails picks a path by the item's management type and
 * writes sub-lines, plus bin allocations tied to them by LineId, into the caller's container. On
 * the batch path, GetSumCheckBatch and GetSumBatchQtyInSU first subtract what is already recorded.
 * The other methods run SQL text on the connection to sum checked or packed quantities, test
 * storage-unit codes, or clear and save fields on a BusinessItem. Every string placed into SQL
 * text passes through EscapeSqlValue first.
 */
using CylaLia.Base.Extensions.Batches;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Tools.CustomConfig;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.BusinessObjects.DispatchControl;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class DispatchControl
        {
            /// <summary>
            /// Adds sub-lines to container.SubLines, and bin rows to container.BinAllocations when
            /// the line's warehouse uses bins. A management type of "B" (batch) or "S" (serial), in
            /// any case, picks those paths; any other value takes the plain quantity path.
            /// Sub-lines are appended, so LineId values continue from whatever the container
            /// already holds.
            /// </summary>
            public void FillLineDetails(WMSConnection conn, ICustomConfigReaderDB config, Document_Lines lines,
                                            SubBusinessItemContainer container, int docEntry)
            {
                string itemManageType = CylaLia.Core.DI.Tools.ItemUtils.GetItemManageType(conn.Token, lines.ItemCode);
                string itemCode = lines.ItemCode;
                bool bin = conn.BinEnabled(lines.WarehouseCode);
                int lineId = 0;
                int docLineNum = lines.LineNum;

                // These flags are set on every path, even when no sub-line is produced.
                container["OnDocument"] = true;
                container["DocLineNum"] = docLineNum;

                if (itemManageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    BatchNumbers batchNumbers = lines.BatchNumbers;

                    // SetCurrentLine moves the cursor, and the BatchNumber and Quantity properties
                    // then read that row. Rows with an empty batch number yield nothing.
                    for (int iBatch = 0; iBatch < batchNumbers.Count; iBatch++)
                    {
                        batchNumbers.SetCurrentLine(iBatch);

                        if (String.IsNullOrEmpty(batchNumbers.BatchNumber))
                            continue;

                        // The remainder is the batch quantity minus quantities already checked in
                        // the custom table and minus quantities already in storage units. For
                        // example, 30 - 5 - 0 gives 25. A remainder of 0 or less skips the split
                        // loop, so the batch adds no sub-line.
                        double subLinesBatchQty = batchNumbers.Quantity - GetSumCheckBatch(conn, docEntry, docLineNum, itemCode, batchNumbers.BatchNumber) - GetSumBatchQtyInSU(conn, config, docEntry, docLineNum, itemCode, batchNumbers.BatchNumber);
                        // With the setting on, the chunk size is the item's package quantity. With
                        // it off, the chunk is the whole remainder, so each batch yields one
                        // sub-line.
                        double quantityPerPackageBatch = config.ReadBoolValue("DispatchControlCheckItemViaQuantityPerPackage") ? conn.GetQtyPerPackadeForItem(itemCode) : subLinesBatchQty;

                        // Splits the remainder into package-sized sub-lines. For example, 25 with
                        // a package of 10 gives 10, 10 and 5. A package quantity of zero or less
                        // makes the whole remainder a single sub-line.
                        for (; subLinesBatchQty > 0; subLinesBatchQty -= quantityPerPackageBatch)
                        {
                            if (quantityPerPackageBatch <= 0 || subLinesBatchQty < quantityPerPackageBatch) quantityPerPackageBatch = subLinesBatchQty; 

                            SubBusinessItemContainer subLineBatch = new SubBusinessItemContainer();
                            subLineBatch["DistNumber"] = batchNumbers.BatchNumber;
                            subLineBatch["Quantity"] = quantityPerPackageBatch;

                            container.SubLines.Add(subLineBatch);
                            // LineId is the sub-line's index in container.SubLines. Bin rows reuse
                            // it to point back to their sub-line.
                            lineId = container.SubLines.Count - 1;
                            subLineBatch["LineId"] = lineId;

                            // The bin table is scanned again for every sub-line, so one batch
                            // split into three chunks adds its matching bin rows three times, once
                            // per LineId.
                            if (bin)
                            {
                                DocumentLinesBinAllocations binAllocations = lines.BinAllocations;

                                for (int iBin = 0; iBin < binAllocations.Count; iBin++)
                                {
                                    binAllocations.SetCurrentLine(iBin);
                                    // A base line of -1 means the bin row has no batch row link. A
                                    // bin is then added only when the batch sits in exactly one
                                    // bin location of the warehouse. It is added once per such
                                    // unlinked bin row.
                                    if (binAllocations.SerialAndBatchNumbersBaseLine == -1)
                                    {
                                        if (conn.BatchBinLocationOnWhsCount(lines.WarehouseCode, lines.ItemCode, batchNumbers.BatchNumber) == 1)
                                        {
                                            //batch item which is not in serial/batch management but is in bin location
                                            SubBusinessItemContainer subLineBatchBin = new SubBusinessItemContainer();
                                            // The query returns the bin holding positive on-hand
                                            // stock of this batch for this item and warehouse.
                                            // Because the count above is 1, that is the single bin
                                            // the chunk quantity is booked to.
                                            subLineBatchBin["BinAbsEntry"] = conn.ExecuteScalar<int>($"SELECT T0.\"AbsEntry\" FROM \"OBIN\" T0 INNER JOIN \"OBBQ\" T1 ON T0.\"AbsEntry\" = T1.\"BinAbs\" INNER JOIN \"OBTN\" T2 ON T2.\"AbsEntry\" = T1.\"SnBMDAbs\" WHERE T1.\"WhsCode\" = N'{EscapeSqlValue(lines.WarehouseCode)}' AND T1.\"ItemCode\" = N'{EscapeSqlValue(lines.ItemCode)}'  AND  T1.\"OnHandQty\" > 0 AND T2.\"DistNumber\" = N'{EscapeSqlValue(batchNumbers.BatchNumber)}'");
                                            subLineBatchBin["Quantity"] = quantityPerPackageBatch;
                                            subLineBatchBin["LineId"] = lineId;
                                            container.BinAllocations.Add(subLineBatchBin);
                                        }
                                    }
                                    else if (binAllocations.SerialAndBatchNumbersBaseLine == iBatch)
                                    {
                                        // This branch covers bin rows that are tied to this batch
                                        // row. Every such row is added for each sub-line, using
                                        // the chunk quantity and not the bin quantity.
                                        SubBusinessItemContainer subLineBatchBin = new SubBusinessItemContainer();
                                        subLineBatchBin["BinAbsEntry"] = binAllocations.BinAbsEntry;
                                        subLineBatchBin["Quantity"] = quantityPerPackageBatch;
                                        subLineBatchBin["LineId"] = lineId;
                                        container.BinAllocations.Add(subLineBatchBin);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (itemManageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Each non-empty serial number becomes one sub-line of quantity 1. No
                    // quantities already checked or packed are subtracted here.
                    SerialNumbers serialNumbers = lines.SerialNumbers;

                    for (int iSerial = 0; iSerial < serialNumbers.Count; iSerial++)
                    {
                        serialNumbers.SetCurrentLine(iSerial);

                        if (String.IsNullOrEmpty(serialNumbers.InternalSerialNumber))
                            continue;

                        SubBusinessItemContainer subLine = new SubBusinessItemContainer();
                        subLine["SerialNumber"] = serialNumbers.InternalSerialNumber;
                        subLine["Quantity"] = 1d;
                        container.SubLines.Add(subLine);
                        lineId = container.SubLines.Count - 1;
                        subLine["LineId"] = lineId;

                        if (bin)
                        {
                            DocumentLinesBinAllocations binAllocations = lines.BinAllocations;
                            for (int j = 0; j < binAllocations.Count; j++)
                            {
                                binAllocations.SetCurrentLine(j);
                                // A bin row matches when it belongs to this document line and its
                                // serial link equals the serial row's base line number. Unlike the
                                // batch path, the bin row's own quantity is copied.
                                if (binAllocations.BaseLineNumber == lines.LineNum && binAllocations.SerialAndBatchNumbersBaseLine == serialNumbers.BaseLineNumber)
                                {
                                    SubBusinessItemContainer subLineBin = new SubBusinessItemContainer();
                                    subLineBin["BinAbsEntry"] = binAllocations.BinAbsEntry;
                                    subLineBin["Quantity"] = binAllocations.Quantity;
                                    subLineBin["LineId"] = lineId;
                                    container.BinAllocations.Add(subLineBin);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // For items with no batch or serial management, the line quantity is split the
                    // same way. This path does not subtract quantities already checked or packed.
                    // The loop ends only when quantityOut reaches exactly 0; a step of zero or less
                    // is replaced by the remainder, but a remainder that never lands exactly on 0
                    // keeps it running.
                    for (double quantityOut = lines.Quantity, quantityPerPackage = config.ReadBoolValue("DispatchControlCheckItemViaQuantityPerPackage") ? conn.GetQtyPerPackadeForItem(itemCode) : quantityOut; quantityOut != 0; quantityOut -= quantityPerPackage)
                    {
                        if (quantityPerPackage <= 0 || quantityOut < quantityPerPackage) quantityPerPackage = quantityOut; 

                        SubBusinessItemContainer subLine = new SubBusinessItemContainer();
                        subLine["Quantity"] = quantityPerPackage;
                        container.SubLines.Add(subLine);
                        lineId = container.SubLines.Count - 1;
                        subLine["LineId"] = lineId;
                    }
                }
            }

            /// <summary>
            /// Sums the document quantities recorded for this document entry and line on rows typed
            /// 'B' with the given batch. The item code is not part of the filter.
            /// </summary>
            public double GetSumCheckBatch(WMSConnection conn, int docEntry, int lineNum, string itemCode, string distNumber)
            {
                string strSql = $@"
SELECT SUM(""U_DocQty"") ""Quantity"" FROM ""@CT_WMS_OVDA"" 
WHERE ""U_DocBaseEntry"" = {docEntry}
    AND ""U_LineNum"" = {lineNum} 
    AND ""U_Type"" = 'B'
    AND ""U_DistNumber"" = N'{EscapeSqlValue(distNumber)}'
";
                return conn.ExecuteScalar<double>(strSql);
            }

            /// <summary>
            /// Returns 0 unless either storage-unit setting is on. Otherwise it sums storage-unit
            /// row quantities for this item and batch, reached through outgoing links of type '15'
            /// documents for this entry and line id.
            /// </summary>
            public double GetSumBatchQtyInSU(WMSConnection conn, ICustomConfigReaderDB config, int docEntry, int lineNum, string itemCode, string distNumber)
            {
                //check if there is SU for document then calculate quantityfrom that sus from DispatchControlVerifyBPPartNumberForFirstItemInSU
                if (config.ReadBoolValue("DispatchControlVerifyBPPartNumberForFirstItemInSU") || config.ReadBoolValue("DispatchControlBPVerifyPackageNumber"))
                {
                    string strSql = $@"
SELECT SUM(T2.""U_Quantity"") ""Quantity"" FROM ""@CT_WMS_OIRG"" T0
    INNER JOIN ""@CT_WMS_IRG1"" T1 ON T1.""Code"" = T0.""Code""
    INNER JOIN ""@CT_WMS_STU1"" T2 ON T2.""Code"" = T1.""U_LplCode""
WHERE 
    T0.""U_TrgDocType"" = '15'
    AND T0.""U_TrgDocEnt"" = {docEntry}
    AND T1.""U_DocLineId"" = {lineNum}
    AND T1.""U_Direction"" = 'OUT'
    AND T2.""U_ItemCode"" = N'{EscapeSqlValue(itemCode)}'
    AND T2.""U_DistNumber"" = '{EscapeSqlValue(distNumber)}' 
";
                    return conn.ExecuteScalar<double>(strSql);
                }
                return 0;
            }



            /// <summary>
            /// Adds two sources with UNION ALL: quantities checked on rows typed 'N', and all
            /// storage-unit quantities for the item on this line. Unlike the method below, the
            /// storage-unit part is counted whatever the settings are.
            /// </summary>
            public double GetSumCheckNoneItem(WMSConnection conn, int docEntry, int lineNum, string itemCode)
            {
                string strSql = $@"
SELECT SUM(""Quantity"") FROM (
    SELECT SUM(""U_DocQty"") ""Quantity"" FROM ""@CT_WMS_OVDA"" 
    WHERE ""U_DocBaseEntry"" = {docEntry}
        AND ""U_LineNum"" = {lineNum} 
        AND ""U_Type"" = 'N'
    UNION ALL
    SELECT T2.""U_Quantity"" ""Quantity"" FROM ""@CT_WMS_OIRG"" T0
	    INNER JOIN ""@CT_WMS_IRG1"" T1 ON T1.""Code"" = T0.""Code""
	    INNER JOIN ""@CT_WMS_STU1"" T2 ON T2.""Code"" = T1.""U_LplCode""
    WHERE 
	    T0.""U_TrgDocType"" = '15'
	    AND T0.""U_TrgDocEnt"" = {docEntry}
	    AND T1.""U_DocLineId"" = {lineNum}
	    AND T1.""U_Direction"" = 'OUT'
	    AND T2.""U_ItemCode"" = N'{EscapeSqlValue(itemCode)}'
) T0";
                return conn.ExecuteScalar<double>(strSql);
            }
             
            /// <summary>
            /// Uses the same gating as GetSumBatchQtyInSU, but sums across every batch or serial of
            /// the item on the line, since the distribution number is not filtered.
            /// </summary>
            public double GetSumCheckQtyForItemInSU(WMSConnection conn, ICustomConfigReaderDB config, int docEntry, int lineNum, string itemCode)
            {
                //check if there is SU for document then calculate quantityfrom that sus from DispatchControlVerifyBPPartNumberForFirstItemInSU
                if (config.ReadBoolValue("DispatchControlVerifyBPPartNumberForFirstItemInSU") || config.ReadBoolValue("DispatchControlBPVerifyPackageNumber")) 
                {
                    string strSql = $@"
SELECT SUM(""Quantity"") FROM (
    SELECT T2.""U_Quantity"" ""Quantity"", T2.""U_SnOrBtnAbs"", T2.""U_DistNumber"" FROM ""@CT_WMS_OIRG"" T0
        INNER JOIN ""@CT_WMS_IRG1"" T1 ON T1.""Code"" = T0.""Code""
        INNER JOIN ""@CT_WMS_STU1"" T2 ON T2.""Code"" = T1.""U_LplCode""
    WHERE 
        T0.""U_TrgDocType"" = '15'
        AND T0.""U_TrgDocEnt"" = {docEntry}
        AND T1.""U_DocLineId"" = {lineNum}
        AND T1.""U_Direction"" = 'OUT'
        AND T2.""U_ItemCode"" = N'{EscapeSqlValue(itemCode)}'
) T0";
                    return conn.ExecuteScalar<double>(strSql);
                }
                return 0;
            }

            /// <summary>
            /// Does nothing unless either storage-unit setting is on. It then collects each
            /// distinct SU code recorded for the document, skips empty ones, and passes each
            /// remaining code with value to UpdateQtyAndPackageNumberForSU in query order.
            /// </summary>
            public void RecalculationQuantity(WMSConnection conn, ICustomConfigReaderDB config, BusinessItem value, int docEntry)
            {
                //check if there is SU for document then calculate quantityfrom that sus from DispatchControlVerifyBPPartNumberForFirstItemInSU
                if (config.ReadBoolValue("DispatchControlVerifyBPPartNumberForFirstItemInSU") || config.ReadBoolValue("DispatchControlBPVerifyPackageNumber"))
                {
                    // ExecuteList takes this by ref; its value is not read afterwards.
                    int dummy = 0;
                    List<SimpleBusinessItem> suCodes = conn.ExecuteList($"SELECT DISTINCT \"U_SUCode\" \"SUCode\" FROM \"@CT_WMS_OVDA\" WHERE \"U_DocBaseEntry\" = {docEntry}", ref dummy);

                    foreach (SimpleBusinessItem suCode in suCodes)
                    {
                        if (String.IsNullOrEmpty(suCode.Header["SUCode"]))
                        {
                            continue;
                        }
                        UpdateQtyAndPackageNumberForSU(conn, value, suCode.Header["SUCode"]);
                    }
                }
            }

            /// <summary>
            /// Clears the scanned catalogue-number and package-number fields, plus the SU code and
            /// first item code, on value. The number of scan fields to clear comes from two
            /// settings.
            /// </summary>
            public void ClearSULogicFields(BusinessItem value, ICustomConfigReaderDB config)
            {
                int numberOfScan = 0;
                // TryParse sets numberOfScan to 0 when a setting is missing or not a number. The
                // second parse therefore never keeps the first setting's count.
                Int32.TryParse(config.ReadValue("DispatchControlVDANumberOfScan"), out numberOfScan);

                Base.Tools.VDATool.ClearVDAFieldsValue(value, "MnfCatalogNo", numberOfScan);
                Int32.TryParse(config.ReadValue("DispatchControlPackageCodeNumberOfScan"), out numberOfScan);
                Base.Tools.VDATool.ClearVDAFieldsValue(value, "PackageNumber", numberOfScan);
                value["SUCode"] = "";
                value["FirstItemCode"] = "";
            }

            /// <summary>
            /// Returns true when any recorded row, on any document, carries this SU code.
            /// </summary>
            public bool CheckIfSUAlreadyConfirmmed(WMSConnection conn, string suCode)
            {
                string strSql = $@"
SELECT COUNT(T0.""Code"") FROM ""@CT_WMS_OVDA"" T0
WHERE
    T0.""U_SUCode"" = '{EscapeSqlValue(suCode)}' ";
                return conn.ExecuteScalar<int>(strSql) > 0;
            }

            /// <summary>
            /// Looks up the target entry of a non-cancelled type '15' document whose link row has
            /// the given code. It then compares that entry with docEntry as text. For example, a
            /// result of 120 matches "120" but not "0120".
            /// </summary>
            public bool CheckIfSUExistInCurrentDocument(WMSConnection conn, string suCodeFirstItem, string docEntry)
            {
                string strSql = $@"
SELECT T0.""U_TrgDocEnt"" FROM ""@CT_WMS_OIRG"" T0
	INNER JOIN ""@CT_WMS_IRG1"" T1 ON T1.""Code"" = T0.""Code""
    INNER JOIN ""ODLN"" T2 ON T2.""DocEntry"" = T0.""U_TrgDocEnt""
WHERE
	T0.""U_TrgDocType"" = '15'
    AND T2.""CANCELED"" = 'N'
	AND T1.""U_LplCode"" = '{EscapeSqlValue(suCodeFirstItem)}' ";
                if (!(conn.ExecuteScalar<int>(strSql).ToString().Equals(docEntry, StringComparison.InvariantCultureIgnoreCase)))
                {
                    return false;
                };
                return true;
            }

            /// <summary>
            /// Writes ExtraFieldValue into the user field named "U_" plus ExtraFieldName, so "Note"
            /// targets "U_Note". Nothing is written when the name is null or empty.
            /// </summary>
            public void SaveExtraField(IDispatchControl dispatchControl, BusinessItem value)
            {
                var extraFieldCode = (string)value["ExtraFieldName"];
                if (!String.IsNullOrEmpty(extraFieldCode)) dispatchControl.UDFItems.Item($"U_{extraFieldCode}").Value = value["ExtraFieldValue"];
            }

            /// <summary>
            /// Doubles each single quote so the value stays inside a quoted SQL literal; for
            /// example, ab'c becomes ab''c. A null input returns null, which string interpolation
            /// turns into empty text.
            /// </summary>
            private static string EscapeSqlValue(string value)
            {
                return value?.Replace("'", "''");
            }
        }
    }
}
