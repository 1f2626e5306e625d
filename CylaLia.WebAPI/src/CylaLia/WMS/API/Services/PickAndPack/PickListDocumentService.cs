/*
 * Applies deltas to one pick list through the DI API. It loads the list by AbsEntry and finds each
 * delta's line. It then raises or lowers the picked quantity within the released quantity and adds
 * the base-unit quantity to the batch or serial row and to the bin allocation. Update is called
 * once for all deltas. Find and NewRow leave the wanted row of a DI collection current, and the
 * property writes after them depend on that. Any failed check throws before Update is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Tools.Translations;
using CylaLia.WMS.API.Tools;
using SAPbobsCOM;

namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// Books picked quantities on a pick list (OPKL/PKL1) through the DI API: the line's picked quantity and its
    /// batch/serial and bin allocations; a line can't be picked beyond its released quantity (what the ERP has
    /// released and not yet picked).
    public class PickListDocumentService : IPickAndPackDocumentService
    {
        private readonly int absEntry;
        private readonly Translator translator;

        public PickListDocumentService(int absEntry, Translator translator)
        {
            this.absEntry = absEntry;
            this.translator = translator;
        }

        public void PushDelta(PickAndPackDelta delta, WMSConnection conn, IPickAndPackDocumentsTools documentsTools, bool allowPickListWithEmptyBinLocation) =>
            PushDelta(new List<PickAndPackDelta> { delta }, conn, documentsTools, allowPickListWithEmptyBinLocation);

        public void PushDelta(List<PickAndPackDelta> deltas, WMSConnection conn, IPickAndPackDocumentsTools documentsTools, bool allowPickListWithEmptyBinLocation)
        {
            var pickList = (PickLists)conn.Company.GetBusinessObject(BoObjectTypes.oPickLists);
            if (!pickList.GetByKey(absEntry))
                throw new Exception(string.Format(translator.Translate("Pick list {0} not found"), absEntry));
            // Deltas with both quantities zero are skipped.
            foreach (var delta in deltas.Where(d => d.DeltaQuantity != 0 || d.DeltaQuantityBaseUnit != 0))
            {
                var lines = pickList.Lines;
                int i = Enumerable.Range(0, lines.Count).FirstOrDefault(n => { lines.SetCurrentLine(n); return lines.LineNumber == delta.PickAndPackLineNum; });
                lines.SetCurrentLine(i);
                if (lines.LineNumber != delta.PickAndPackLineNum)
                    throw new Exception(string.Format(translator.Translate("Pick list line {0} not found"), delta.PickAndPackLineNum));
                // Rounding to six decimals keeps float sums from drifting. The increase is checked
                // against ReleasedQuantity: with picked 3 and released 4, delta 2 gives 5 and
                // passes, while delta 5 gives 8 and fails.
                double picked = Math.Round(lines.PickedQuantity + delta.DeltaQuantity, 6);
                if (picked - lines.PickedQuantity > lines.ReleasedQuantity + 0.000001)
                    throw new Exception(string.Format(translator.Translate("Cannot pick more than {0}"), lines.ReleasedQuantity));
                if (picked < -0.000001)
                    throw new Exception(string.Format(translator.Translate("Cannot unpick more than {0}"), lines.PickedQuantity));
                // Results between -0.000001 and zero pass the unpick check and are stored as 0.
                lines.PickedQuantity = Math.Max(picked, 0);
                string dist = !string.IsNullOrEmpty(delta.SerialNumber) ? delta.SerialNumber : delta.BatchNumber;
                // Stays -1 without a batch or serial, so the bin allocation is then not linked to
                // one; a serial wins over a batch.
                int snbLine = -1;
                if (!string.IsNullOrEmpty(delta.SerialNumber))
                    snbLine = AddSerial(lines.SerialNumbers, delta);
                else if (!string.IsNullOrEmpty(delta.BatchNumber))
                    snbLine = AddBatch(lines.BatchNumbers, delta);
                // Without a bin, a bin-enabled warehouse rejects the delta unless empty bin
                // locations are allowed or no warehouse is given.
                if (delta.BinAbs > 0)
                    AddToBin(lines.BinAllocations, delta, snbLine);
                else if (!allowPickListWithEmptyBinLocation && !string.IsNullOrEmpty(delta.WhsCode) && conn.BinEnabled(delta.WhsCode))
                    throw new Exception(translator.Translate("Bin location is required"));
            }
            if (pickList.Update() != 0)
                throw new Exception(conn.Company.GetLastErrorDescription());
        }

        private static int AddBatch(BatchNumbers batches, PickAndPackDelta delta)
        {
            int row = Find(batches, () => batches.BatchNumber == delta.BatchNumber);
            if (row < 0) { row = NewRow(batches, () => batches.BatchNumber); batches.BatchNumber = delta.BatchNumber; }
            // Adding the signed delta lets the same row shrink on unpick; the returned row index
            // becomes the bin allocation's base line.
            batches.Quantity += delta.DeltaQuantityBaseUnit;
            return row;
        }

        private static int AddSerial(SerialNumbers serials, PickAndPackDelta delta)
        {
            int row = Find(serials, () => serials.InternalSerialNumber == delta.SerialNumber);
            if (row < 0) { row = NewRow(serials, () => serials.InternalSerialNumber); serials.InternalSerialNumber = delta.SerialNumber; serials.ItemCode = delta.ItemCode; }
            serials.Quantity += delta.DeltaQuantityBaseUnit;
            return row;
        }

        private static void AddToBin(DocumentLinesBinAllocations bins, PickAndPackDelta delta, int snbLine)
        {
            if (Find(bins, () => bins.BinAbsEntry == delta.BinAbs && bins.SerialAndBatchNumbersBaseLine == snbLine) < 0)
            {
                // A BinAbsEntry of 0 marks the empty starting row, which NewRow reuses instead of
                // adding one.
                NewRow(bins, () => bins.BinAbsEntry == 0 ? null : "x");
                bins.BinAbsEntry = delta.BinAbs;
                // Only rows tied to a batch or serial get a base line.
                if (snbLine >= 0) bins.SerialAndBatchNumbersBaseLine = snbLine;
            }
            bins.Quantity += delta.DeltaQuantityBaseUnit;
        }

        /// The row of the collection that matches, made current; -1 when none does.
        private static int Find(Lines rows, Func<bool> match)
        {
            for (int n = 0; n < rows.Count; n++)
            {
                rows.SetCurrentLine(n);
                if (match()) return n;
            }
            return -1;
        }

        /// Makes a new current row, reusing the single empty row a new collection starts with.
        private static int NewRow(Lines rows, Func<string> key)
        {
            // A new collection starts with one empty row. If the last row's key is empty it is
            // reused; otherwise Add appends one. For example, Count 1 with no batch returns 0, and
            // the next new batch returns 1.
            rows.SetCurrentLine(rows.Count - 1);
            if (!string.IsNullOrEmpty(key())) rows.Add();
            return rows.Count - 1;
        }
    }
}
