/*
 * Builds the bin, batch and serial parts of document lines and copies text special lines from a
 * base document onto a target document. UpdateBatchesSerialsToDocumentLine handles one line. It
 * picks batch, serial or plain handling from the item's manage type and adds or updates batch and
 * serial rows through helpers. It then writes bin allocations through AddBinEntryOnDocument or
 * UpdateBinEntryOnDocument. The two public special-line overloads read lines either from a loaded
 * base document or from a given collection. They filter each line with
 * CheckIsPosibleAddSpecialLine and re-anchor it with GetAfterLineNumberForSpecialLine, using a map
 * from base line numbers to target line numbers.
 */
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Core.DI.Tools;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.BusinessObjects.BaseDocuments;
using CylaLia.WMS.API.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NLog;
using OpenNETCF.IoC;
using System;
using System.Collections.Generic;
using System.Linq;
namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        /// <summary>
        /// Adds quantity for one bin and batch/serial line pair, merging with a matching row when
        /// one is found. The search runs backward from the last row and counts rows with
        /// BinAbsEntry &lt;= 0 on the way. It stops at the first row tied to a positive
        /// batch/serial line id smaller than batchSerialLineId, so only the rows after that point
        /// are examined. With batchSerialLineId -1 that early stop never triggers, since no id is
        /// both positive and below -1.
        /// </summary>
        static void AddBinEntryOnDocument(Document_Lines lines, int binAbs, double quantity, int batchSerialLineId, bool searchInExistingBins = true, bool IsBlockNegativeInventoryBy = true)
        {
            var binAllocations = lines.BinAllocations;

            int availableBinAllocationsLines = binAllocations.Count;
            bool binExists = false;
            int linesWithoutBinAbs = 0;
            if (searchInExistingBins)
            {
                for (int i = availableBinAllocationsLines - 1; i >= 0; i--)
                {
                    binAllocations.SetCurrentLine(i);
                    if (binAllocations.BinAbsEntry <= 0)
                        linesWithoutBinAbs++;
                    if (binAllocations.SerialAndBatchNumbersBaseLine == batchSerialLineId && binAllocations.BinAbsEntry == binAbs)
                    {
                        binExists = true;
                        break;
                    }
                    if (binAllocations.SerialAndBatchNumbersBaseLine > 0 && binAllocations.SerialAndBatchNumbersBaseLine < batchSerialLineId)
                    {
                        break;
                    }
                }
            }
            else
            {
                // Without a search, the write targets the last row (Count - 1), which is reused if
                // it has no bin and otherwise followed by a new row.
                linesWithoutBinAbs = 1;
            }
            if (binExists)
            {
                // A match adds to the existing quantity, whereas UpdateBinEntryOnDocument
                // overwrites it.
                binAllocations.Quantity += quantity;
            }
            else
            {
                // Positions on a row found from the bin-less rows counted above. For example, with
                // 3 rows where only the last has BinAbsEntry 0, the count is 1 and row 2 is filled
                // in place; if the chosen row already holds a bin, a new row is appended first.
                binAllocations.SetCurrentLine(availableBinAllocationsLines - linesWithoutBinAbs);
                if (binAllocations.BinAbsEntry != 0)
                    binAllocations.Add();
                binAllocations.BinAbsEntry = binAbs;
                binAllocations.Quantity = quantity;
                binAllocations.SerialAndBatchNumbersBaseLine = batchSerialLineId;
                // Negative quantity in this bin is allowed only when the caller passes false,
                // meaning negative inventory is not blocked.
                if(!IsBlockNegativeInventoryBy)
                    binAllocations.AllowNegativeQuantity = BoYesNoEnum.tYES;

                // Add appends a blank row after the filled one. A later call that meets this row
                // while searching counts it as bin-less and writes into it.
                binAllocations.Add();
            }
        }

        /// <summary>
        /// Sets, rather than adds, the quantity for a bin and batch/serial line pair, searching
        /// every row from the first. When nothing matches, the loop leaves the last row current.
        /// That row is filled in place if its BinAbsEntry is 0; otherwise a new row is added before
        /// writing.
        /// </summary>
        static void UpdateBinEntryOnDocument(Document_Lines lines, int binAbs, double quantity, int batchSerialLineId)
        {
            var binAllocations = lines.BinAllocations;
            try
            {
                int availableBinAllocationsLines = binAllocations.Count;
                bool binExists = false;
                for (int i = 0; i < binAllocations.Count; i++)
                {
                    binAllocations.SetCurrentLine(i);
                    if (binAllocations.SerialAndBatchNumbersBaseLine == batchSerialLineId && binAllocations.BinAbsEntry == binAbs)
                    {
                        binExists = true;
                        break;
                    }
                }
                if (binExists)
                {
                    binAllocations.Quantity = quantity;
                }
                else
                {
                    if (binAllocations.BinAbsEntry != 0)
                        binAllocations.Add();
                    binAllocations.BinAbsEntry = binAbs;
                    binAllocations.Quantity = quantity;
                    binAllocations.SerialAndBatchNumbersBaseLine = batchSerialLineId;

                    binAllocations.Add();
                }

            }
            finally
            {
            }
        }

        /// <summary>
        /// Loads the base document of documentType by baseDocEntry and copies its qualifying
        /// special lines onto specialLines. Any exception is logged and not rethrown, so lines
        /// added before the failure stay on the target and the caller gets no signal.
        /// </summary>
        public void AddDocumentSpeacialLinesForBaseDocument(WMSConnection conn, Document_SpecialLines specialLines, int baseDocEntry, BoObjectTypes documentType
            , Dictionary<int, int> listBaseLineNumWithTargetLineNum)
        {
            using (var baseDocument = conn.Company.GetBusinessObject(documentType) as Documents)
            {
                baseDocument.GetByKey(baseDocEntry);
                using (var documentSpecialLines = baseDocument.SpecialLines)
                {
                    try
                    {
                        for (int specialLineIndex = 0; specialLineIndex < documentSpecialLines.Count; specialLineIndex++)
                        {
                            documentSpecialLines.SetCurrentLine(specialLineIndex);
                            if (!CheckIsPosibleAddSpecialLine(documentSpecialLines, listBaseLineNumWithTargetLineNum))
                                continue;
                            // Anchors the copy after the target line that the base line was copied
                            // to, or before the first target line when the base value is -1.
                            specialLines.AfterLineNumber = GetAfterLineNumberForSpecialLine(documentSpecialLines.AfterLineNumber, listBaseLineNumWithTargetLineNum);
                            specialLines.LineText = documentSpecialLines.LineText;
                            specialLines.LineType = documentSpecialLines.LineType;
                            specialLines.Add();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger logger = LogManager.GetLogger("CylaLia WMS Server");
                        logger.Error(ex.Message, ex, ex.InnerException);
                    }
                }
            }
        }

        /// <summary>
        /// Performs the same copy from a collection of base special lines already read, without
        /// loading the base document; errors are handled as in the other overload.
        /// </summary>
        public void AddDocumentSpeacialLinesForBaseDocument(WMSConnection conn, Document_SpecialLines specialLines, IEnumerable<BaseDocumentSpecialLines> baseDocSpecialLines
            , BoObjectTypes documentType, Dictionary<int, int> listBaseLineNumWithTargetLineNum)
        {
            try
            {
                foreach (var baseDocumentSpecialLine in baseDocSpecialLines)
                {
                    if (!CheckIsPosibleAddSpecialLine(baseDocumentSpecialLine, listBaseLineNumWithTargetLineNum))
                        continue;
                    specialLines.AfterLineNumber = GetAfterLineNumberForSpecialLine(baseDocumentSpecialLine.AfterLineNumber, listBaseLineNumWithTargetLineNum);
                    specialLines.LineText = baseDocumentSpecialLine.LineText;
                    specialLines.LineType = baseDocumentSpecialLine.LineType;
                    specialLines.Add();
                }
            }
            catch (Exception ex)
            {
                Logger logger = LogManager.GetLogger("CylaLia WMS Server");
                logger.Error(ex.Message, ex, ex.InnerException);
            }

        }

        /// <summary>
        /// A line qualifies only if it is a text line with non-empty text and it either follows a
        /// base line present in the map or has AfterLineNumber -1. Because &amp;&amp; binds before
        /// ||, a text line after an unmapped base line, such as 4 when the map holds 1 and 2, is
        /// skipped.
        /// </summary>
        private bool CheckIsPosibleAddSpecialLine(BaseDocumentSpecialLines baseDocumentSpecialLine, Dictionary<int, int> listBaseLineNumWithTargetLineNum)
        {
            if (!(baseDocumentSpecialLine.LineType == BoDocSpecialLineType.dslt_Text && !string.IsNullOrEmpty(baseDocumentSpecialLine.LineText))
            || !listBaseLineNumWithTargetLineNum.ContainsKey(baseDocumentSpecialLine.AfterLineNumber) && baseDocumentSpecialLine.AfterLineNumber != -1)
                return false;
            return true;
        }

        /// <summary>
        /// Applies the same rule as the overload above, read from the current row of a
        /// special-lines collection.
        /// </summary>
        private bool CheckIsPosibleAddSpecialLine(Document_SpecialLines baseDocumentSpecialLines, Dictionary<int, int> listBaseLineNumWithTargetLineNum)
        {
            if (!(baseDocumentSpecialLines.LineType == BoDocSpecialLineType.dslt_Text && !string.IsNullOrEmpty(baseDocumentSpecialLines.LineText))
            || !listBaseLineNumWithTargetLineNum.ContainsKey(baseDocumentSpecialLines.AfterLineNumber) && baseDocumentSpecialLines.AfterLineNumber != -1)
                return false;
            return true;
        }

        /// <summary>
        /// Maps a copied base line number to its target line number. A value of -1 goes before the
        /// smallest target line. Anything else goes after the largest target line. For example,
        /// with target values {2,5}, -1 becomes 1 and 7 becomes 5. Min and Max throw on an empty
        /// map.
        /// </summary>
        private int GetAfterLineNumberForSpecialLine(int afterLineNumberBase, Dictionary<int, int> listBaseLineNumWithTargetLineNum)
        {
            // Both callers filter with CheckIsPosibleAddSpecialLine first, so only mapped numbers
            // and -1 reach here from them and the Max branch is not taken.
            return listBaseLineNumWithTargetLineNum.ContainsKey(afterLineNumberBase)
                    ? listBaseLineNumWithTargetLineNum[afterLineNumberBase] : afterLineNumberBase == -1 ? listBaseLineNumWithTargetLineNum.Min(prp => prp.Value) - 1 : listBaseLineNumWithTargetLineNum.Max(prp => prp.Value);
        }

        /// <summary>
        /// Writes the batch or serial rows of one sub-business item onto the current document line,
        /// then its bin allocations when the warehouse uses bins. A bin allocation is tied to a
        /// batch or serial through the LineId value it shares with the sub-line.
        /// </summary>
        private static void UpdateBatchesSerialsToDocumentLine(WMSConnection conn, Document_Lines lines, SubBusinessItemContainer itm, string itemCode, string whsCode)
        {
            var IsBinEnabled = WarehouseExtensions.BinEnabled(conn,whsCode);
            var manageType = ItemUtils.GetItemManageType(conn.Token, itemCode);
            // "B" selects the batch branch and "S" the serial branch, both compared without regard
            // to case; any other value gets bin rows only.
            if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
            {
                var lineBatches = lines.BatchNumbers;
                foreach (var addedBatch in itm.SubLines)
                {
                    int batchSerialLineId = -1;
                    bool onDocExists = false;
                    // A sub-line carrying an OnDocument property refers to a batch already on the
                    // document. It is updated, and its bin quantity is overwritten rather than
                    // added.
                    if (addedBatch.Properties.Count(pr => pr.Name.Equals("OnDocument", StringComparison.InvariantCultureIgnoreCase)) > 0)
                    {
                        onDocExists = true;
                        batchSerialLineId = UpdateBatchAlreadyOnDocument(conn, lineBatches, addedBatch);
                    }
                    else
                    {
                        batchSerialLineId = AddBatchToLine(conn, lineBatches, addedBatch);
                    }
                    if (IsBinEnabled)
                    {
                        int lineId = addedBatch["LineId"];
                        var allocatedBin = itm.BinAllocations.Where(b => b.GetValue<int>("LineId") == lineId);
                        // All allocations sharing the LineId are summed into one entry under the
                        // bin of the first. For example, allocations of 3 in bin 10 and 2 in bin
                        // 12 for LineId 4 give a single entry of 5 in bin 10.
                        if (allocatedBin.Count() > 0)
                        {
                            if (!onDocExists)
                                AddBinEntryOnDocument(lines, allocatedBin.First().GetValue<int>("BinAbsEntry"), allocatedBin.Sum(b => b.GetValue<double>("Quantity")), batchSerialLineId);
                            else
                                UpdateBinEntryOnDocument(lines, allocatedBin.First().GetValue<int>("BinAbsEntry"), allocatedBin.Sum(b => b.GetValue<double>("Quantity")), batchSerialLineId);

                        }
                    }

                }
            }
            else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
            {
                var lineSerials = lines.SerialNumbers;
                bool manageMethodOnReleaseOnly = (bool)itm["ManageMethodOnReleaseOnly"];
                foreach (var addedSerial in itm.SubLines)
                {
                    int batchSerialLineId = AddSerialToLine(conn, itemCode, lineSerials, addedSerial, manageMethodOnReleaseOnly);

                    if (IsBinEnabled)
                    {
                        int lineId = addedSerial["LineId"];
                        var allocatedBin = itm.BinAllocations.Where(b => b.GetValue<int>("LineId") == lineId);
                        if (allocatedBin.Count() > 0)
                        {
                            // Serial rows always take the add path for bins, with no check for
                            // serials already on the document.
                            AddBinEntryOnDocument(lines, allocatedBin.First().GetValue<int>("BinAbsEntry"), allocatedBin.Sum(b => b.GetValue<double>("Quantity")), batchSerialLineId);
                        }

                    }

                }
            }
            else
            {
                if (IsBinEnabled)
                {
                    // Items without batch or serial management get one bin row per bin with
                    // quantities summed, passing -1 as the batch/serial line id. For example, 2
                    // and 3 in bin 7 plus 1 in bin 9 give rows (7, 5) and (9, 1).
                    var itemGroupedByBinAbs = itm.BinAllocations.GroupBy(b => b.GetValue<int>("BinAbsEntry"));
                    foreach (var gBinAbs in itemGroupedByBinAbs)
                    {
                        AddBinEntryOnDocument(lines, gBinAbs.Key, gBinAbs.Sum(b => b.GetValue<double>("Quantity")), -1);
                    }
                }
            }
        }
    }
}
