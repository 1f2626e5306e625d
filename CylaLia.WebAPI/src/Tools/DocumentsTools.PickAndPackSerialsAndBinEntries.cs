/*
 * Helpers for pick-and-pack that find or add serial and bin-allocation rows on a document line,
 * then write picked batches or serials back onto the inventory transfer request that a line is
 * based on. Each method scans a row collection with SetCurrentLine and then writes to whichever
 * row is current. That cursor is the only state they share, so the scan must finish before any
 * field is set. Row lookups reuse a blank current row rather than add a second one. The write-back
 * method rolls back any open transaction before it throws.
 */
namespace CylaLia.WebAPI.Tools
{
    using System;
    using System.Linq;
    using CylaLia.BaseLayer.DI;
    using CylaLia.Connection;
    using CylaLia.Base.Extensions;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.Base.Extensions.Warehouse;
    using System.Net.Http;
    using CylaLia.WebAPI.Tools.Extensions;
    using CylaLia.Tools.WMSConfiguration;

    using CylaLia.WMS.API.Tools;

    internal partial class DocumentsTools 
    {
        internal partial class PickAndPack
        {
            /// <summary>
            /// Returns the index of the serial row that now holds serialEntry, or -1 when nothing
            /// is written (zero quantity, or AbsEntry 0 for the same item).
            /// </summary>
            private int AddOrUpdateSerialToLine(WMSConnection conn, string itemCode, SerialNumbers serials, SubBusinessItemContainer serialEntry, bool manageMethodOnReleaseOnly = false, bool preAllocated = true)
            {
                // Quantity is compared and assigned as a number, so the entry's value must be
                // numeric.
                var quantity = serialEntry["Quantity"];
                if (quantity == 0) return -1;
                string distNumber = serialEntry["DistNumber"];


                // An AbsEntry of 0 only rejects the entry when the item codes match; for another
                // item the method carries on.
                if (itemCode != null && itemCode.EqualsICIC(serials.ItemCode) && serialEntry.Properties.Exists(k => k.Name.EqualsICIC("AbsEntry")))
                {
                    var serial = serialEntry["AbsEntry"];
                    if (serial == 0)
                        return -1;
                }
                // When both a name and AbsEntry are present, the stored serial name is synced
                // first, and a missing SysNumber is resolved from the name.
                if (string.IsNullOrEmpty(distNumber) == false && serialEntry.Properties.Exists(k => k.Name.EqualsICIC("AbsEntry")))
                {
                    UpdateSerialDistNumberByAbsEntry(conn, itemCode, (Int32)serialEntry["AbsEntry"], distNumber);
                    if (serialEntry.GetValue<Int32>("SysNumber") == 0)
                        serialEntry["SysNumber"] = conn.SysNumberForSerialNumber(itemCode, distNumber);
                }


                // Without a name, matching can only go by system number, so the release-only
                // branch below is forced.
                if (string.IsNullOrEmpty(distNumber))
                    manageMethodOnReleaseOnly = true;

                var found = false;
                var emptyRow = false;
                var position = -1;
                // The scan stops at the first match or the first blank row; otherwise it ends on
                // the last row with found false.
                for (var i = 0; i < serials.Count; i++)
                {
                    serials.SetCurrentLine(i);
                    if (manageMethodOnReleaseOnly == false)
                    {
                        if (string.IsNullOrEmpty(serials.InternalSerialNumber))
                        {
                            // A blank row counts as reusable only when it is row 0; a blank row
                            // further down still leads to Add below.
                            emptyRow = i == 0;
                            break;
                        }
                        // string.Compare here is culture-sensitive and case-sensitive, so names
                        // differing only in case do not match.
                        if (string.Compare(serials.InternalSerialNumber, distNumber) == 0)
                        {
                            found = true;
                            position = i;
                            break;
                        }
                    }
                    else
                    {
                        // In this mode a row is blank only if it has neither a name nor a system
                        // number.
                        if (string.IsNullOrEmpty(serials.InternalSerialNumber) && serials.SystemSerialNumber == 0)
                        {
                            emptyRow = i == 0;
                            break;
                        }
                        if (string.IsNullOrEmpty(distNumber) == false)
                        {
                            if (string.Compare(serials.InternalSerialNumber, distNumber) == 0)
                            {
                                found = true;
                                position = i;
                                break;
                            }
                        }
                        else
                        {
                            // If the entry has no SysNumber property, no row can match here and a
                            // new row is added.
                            if (serialEntry.Properties.Exists(k => k.Name.EqualsICIC("SysNumber")))
                            {
                                var sysNumber = serialEntry["SysNumber"];
                                // A null SysNumber falls back to a lookup by AbsEntry, which then
                                // must be present.
                                if (sysNumber == null)
                                    sysNumber = conn.SysNumberForSerialAbsEntry(itemCode, (Int32)serialEntry["AbsEntry"]);
                                if (serials.SystemSerialNumber == sysNumber)
                                {
                                    found = true;
                                    position = i;
                                    break;
                                }

                            }
                        }
                    }
                }
                if (found)
                {
                    // With preAllocated the row is only topped up to the requested amount: held 1,
                    // asked 3 gives 3; held 5, asked 3 stays 5. Otherwise the amount is added on,
                    // so 5 plus 3 gives 8.
                    if (preAllocated)
                    {
                        var allocated = serials.Quantity;
                        if (allocated < quantity)
                            serials.Quantity += (quantity - allocated);
                    }
                    else
                        serials.Quantity += quantity;
                }
                else
                {
                    // Reusing a blank first row avoids leaving an empty row ahead of the new
                    // serial.
                    if (emptyRow == false)
                        serials.Add();

                    if (string.IsNullOrEmpty(distNumber) == false)
                    {
                        serials.InternalSerialNumber = distNumber;
                        serials.SystemSerialNumber = serialEntry.GetValue<Int32>("SysNumber");
                    }
                    else
                    {
                        // SysNumber comes from the entry when it has one, otherwise from a lookup
                        // by AbsEntry.
                        if (serialEntry.Properties.Exists(k => k.Name.EqualsICIC("SysNumber")))
                            serials.SystemSerialNumber = serialEntry.GetValue<Int32>("SysNumber");
                        else
                            serials.SystemSerialNumber = conn.SysNumberForSerialAbsEntry(itemCode, (Int32)serialEntry["AbsEntry"]);
                        // The name is cleared so the row is identified by system number alone.
                        serials.InternalSerialNumber = null;
                    }
                    serials.Quantity = quantity;
                    // The new or reused row is taken to be the last one.
                    position = serials.Count - 1;
                }

                return position;


            }

            /// <summary>
            /// Sets the quantity of the bin allocation tied to one serial or batch row and bin, or
            /// adds one; zero quantity and bin -1 are ignored.
            /// </summary>
            private void AddOrUpdateBinEntryForBatchOrSerialOnDocument(PickLists_Lines lines, Int32 binAbs, Double quantity, Int32 batchSerialLineId)
            {
                if (quantity == 0)
                    return;
                if (binAbs == -1)
                    return;

                // Rounded half away from zero to the configured precision, so 1.25 at precision 1
                // becomes 1.3.
                quantity = Math.Round(quantity, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);

                var binAllocations = lines.BinAllocations;
                try
                {
                    var count = binAllocations.Count;
                    var found = false;
                    for (var i = 0; i < binAllocations.Count; i++)
                    {
                        binAllocations.SetCurrentLine(i);
                        if (binAllocations.SerialAndBatchNumbersBaseLine == batchSerialLineId && binAllocations.BinAbsEntry == binAbs)
                        {
                            found = true;
                            break;
                        }
                    }
                    // A match is overwritten, not increased, so calling again with the same bin
                    // and row replaces the earlier amount.
                    if (found)
                        binAllocations.Quantity = quantity;
                    else
                    {
                        // After a scan with no match the current row is the last one; it is filled
                        // in place only if it has no bin yet.
                        if (binAllocations.BinAbsEntry != 0)
                            binAllocations.Add();
                        binAllocations.BinAbsEntry = binAbs;
                        binAllocations.Quantity = quantity;
                        binAllocations.SerialAndBatchNumbersBaseLine = batchSerialLineId;
                        // A further Add follows the filled row, so the next call finds a row with
                        // BinAbsEntry 0 to reuse.
                        binAllocations.Add();
                    }
                }
                finally
                {
                }
            }

            /// <summary>
            /// Same find-or-add as above, but rows match on bin alone; there is no zero-quantity
            /// check and no rounding.
            /// </summary>
            private void AddOrUpdateBinEntryForNoneItemOnDocument(PickLists_Lines lines, Int32 binAbs, Double quantity)
            {
                var binAllocations = lines.BinAllocations;

                if (binAbs == -1)
                    return;

                try
                {
                    var count = binAllocations.Count;
                    var found = false;
                    for (var i = 0; i < binAllocations.Count; i++)
                    {
                        binAllocations.SetCurrentLine(i);
                        if (binAllocations.BinAbsEntry == binAbs)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found)
                        binAllocations.Quantity = quantity;
                    else
                    {
                        if (binAllocations.BinAbsEntry != 0)
                            binAllocations.Add();
                        binAllocations.BinAbsEntry = binAbs;
                        binAllocations.Quantity = quantity;
                        // -1 marks the allocation as not tied to any serial or batch row.
                        binAllocations.SerialAndBatchNumbersBaseLine = -1;

                        binAllocations.Add();
                    }
                }
                finally
                {
                }
            }

            /// <summary>
            /// Adds the picked batch, or the ';'-separated serials, to the base transfer request
            /// line and saves it. On a quantity overrun or a failed Update, any open transaction is
            /// rolled back and an exception is thrown.
            /// </summary>
            public void UpdateStockTransferBaseDocumentAfterPick(WMSConnection conn,SubBusinessItemContainer line, string distNumber, Double quantity)
            {
                var baseDocEntry = line.GetValue<Int32>("BaseDocEntry");
                var baseLine = line.GetValue<Int32>("BaseDocLineNum");
                var itemCode = line.GetValue<string>("ItemCode");
                // Only "B" (batch) and "S" (serial) change the document; for any other type the
                // request is saved with no changes.
                var manageType = conn.GetManageType(itemCode);
                using (var stockTransferBaseDocument = conn.Company.GetBusinessObject(BoObjectTypes.oInventoryTransferRequest) as StockTransfer)
                {
                    stockTransferBaseDocument.GetByKey(baseDocEntry);
                    var lines = stockTransferBaseDocument.Lines;
                    // BaseDocLineNum is used directly as the line index in the request's Lines
                    // collection.
                    lines.SetCurrentLine(baseLine);
                    var allQuantity = lines.Quantity;
                    var quantityAdded = 0d;
                    var addedQuantity = 0d;

                    if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var batches = lines.BatchNumbers;
                        var count = batches.Count;
                        var exists = false;
                        var position = 0;
                        // All batch rows are summed; when a name appears twice, the last row with
                        // it sets addedQuantity and position.
                        for (var batchIndex = 0; batchIndex < count; batchIndex++)
                        {

                            batches.SetCurrentLine(batchIndex);
                            quantityAdded += batches.Quantity;
                            if (batches.BatchNumber.Equals(distNumber))
                            {
                                exists = true;
                                addedQuantity = batches.Quantity;
                                position = batchIndex;
                            }
                        }

                        if (allQuantity - quantityAdded < quantity && addedQuantity < quantity)
                        {
                            if (conn.InTransaction)
                                conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                            throw new Exception(conn.Translator().Translate("It isn't possible to add more than of allocation to Base Document."));
                        }


                        // A new batch reuses the last row if that row has no batch number.
                        if (exists == false)
                        {
                            batches.SetCurrentLine(batches.Count - 1);
                            if (string.IsNullOrEmpty(batches.BatchNumber) == false)
                                batches.Add();
                        }
                        else
                            batches.SetCurrentLine(position);

                        // When the line has room, quantity is added to what the row already holds;
                        // on a reused blank row this starts from that row's quantity. Otherwise the
                        // batch already covers the pick and is left as it is.
                        if (allQuantity - quantityAdded >= quantity)
                            batches.Quantity += quantity;
                        batches.BatchNumber = distNumber;
                    }
                    else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Each serial counts as one unit, and quantity drops by one per serial
                        // handled.
                        var serialNumbers = distNumber.Split(';').ToList();
                        var serials = lines.SerialNumbers;
                        foreach (var sn in serialNumbers)
                        {
                            quantityAdded = 0;
                            addedQuantity = 0;
                            var exists = false;
                            var sysSerialNumber = conn.SysNumberForSerialNumber(itemCode, sn);
                            // The sum stops at the matching serial, so rows after it are not
                            // counted in quantityAdded.
                            for (var serialIndex = 0; serialIndex < serials.Count; serialIndex++)
                            {
                                serials.SetCurrentLine(serialIndex);
                                // Rows with system number 0 or below are treated as empty and
                                // neither summed nor matched.
                                if (serials.SystemSerialNumber > 0)
                                {
                                    quantityAdded += serials.Quantity;
                                    if (serials.SystemSerialNumber == sysSerialNumber)
                                    {
                                        exists = true;
                                        addedQuantity = serials.Quantity;
                                        break;
                                    }
                                }
                            }

                            if (allQuantity - quantityAdded < quantity && addedQuantity != 1)
                            {
                                if (conn.InTransaction)
                                    conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                                throw new Exception(conn.Translator().Translate("It isn't possible to add more than of allocation to Base Document."));
                            }
                            if (exists == false)
                            {
                                serials.SetCurrentLine(serials.Count - 1);
                                // The last row is reused when its system number is 0 or -1.
                                if (serials.SystemSerialNumber != 0 && serials.SystemSerialNumber != -1) 
                                    serials.Add();
                            }

                            serials.SystemSerialNumber = sysSerialNumber;
                            serials.Quantity = 1;

                            quantity -= 1;

                        }
                    }

                    // Update returns 0 on success; any other value is reported with the company's
                    // last error text.
                    var result = stockTransferBaseDocument.Update();
                    if (result != 0)
                    {
                        if (conn.InTransaction)
                            conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                        var error = conn.Company.GetLastErrorDescription();
                        throw new Exception(error, new Exception(error));
                    }
                }
            }
        }
    }
}
