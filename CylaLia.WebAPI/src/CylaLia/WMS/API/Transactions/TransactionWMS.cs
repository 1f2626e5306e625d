/*
 * Collects rows of a warehouse document through repeated Create calls and posts them with
 * PostTransaction as one stock transfer inside a database transaction. Create must come first,
 * because it sets the document whose connection PostTransaction uses and whose DocEntry it fills
 * in. Before posting, the rows' warehouses are checked for a lock unless
 * ByPassTransactionLockValidation is set. After the transfer is added, the storage unit of the
 * last row either keeps its reduced content or, when emptied, is transferred to that row's
 * destination and registered against the transfer. Any exception rolls everything back and leaves
 * its message in Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.SU;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WMS.API.DocumentsServices;

namespace CylaLia.WMS.API.Transactions
{
    /// The rows of a warehouse document posted together: one stock transfer of the rows, the pallet moved with them and registered.
    public class TransactionWMS
    {
        private InventoryIn document;

        /// Post even when a warehouse of the rows is locked (OWHS.Locked).
        public bool ByPassTransactionLockValidation { get; set; }
        public DocumentType DocumentType { get; private set; }
        public List<InventoryInRow> Rows { get; } = new List<InventoryInRow>();
        public bool Succeeded { get; private set; }
        public string Error { get; private set; }

        /// <summary>
        /// Each call replaces the document and type with the latest ones and appends the row, so
        /// rows from several calls are posted together.
        /// </summary>
        public void Create(InventoryIn document, InventoryInRow row, DocumentType documentType)
        {
            this.document = document;
            DocumentType = documentType;
            Rows.Add(row);
        }

        /// Posts the rows in one database transaction (rolled back again when test); the document gets the stock transfer's DocEntry.
        public bool PostTransaction(bool test = false)
        {
            Succeeded = false;
            if (Rows.Count == 0)
            {
                Error = "Nothing to post";
                return false;
            }
            var conn = document.Connection;
            // Each distinct source and destination warehouse is queried in turn until the first
            // whose Locked flag is "Y"; that code stops the post before any transaction is opened.
            var locked = ByPassTransactionLockValidation ? null : Rows.SelectMany(r => new[] { r.FromWhsCode, r.ToWhsCode }).Distinct()
                .FirstOrDefault(w => conn.ExecuteScalar<string>("SELECT \"Locked\" FROM \"OWHS\" WHERE \"WhsCode\" = @p0", WMSConnection.Args(w)) == "Y");
            if (locked != null)
            {
                Error = "Warehouse " + locked + " is locked";
                return false;
            }
            conn.StartTransaction();
            try
            {
                StockTransfer transfer = conn.Company.GetBusinessObject(BoObjectTypes.oStockTransfer);
                // The header takes the warehouses of the first row, while each line still carries
                // its own pair.
                transfer.FromWarehouse = Rows[0].FromWhsCode;
                transfer.ToWarehouse = Rows[0].ToWhsCode;
                for (int i = 0; i < Rows.Count; i++)
                {
                    var row = Rows[i];
                    var line = transfer.Lines;
                    // The transfer starts with one line already present, so a new line is added
                    // only from the second row on.
                    if (i > 0) line.Add();
                    line.ItemCode = row.ItemCode;
                    line.Quantity = row.Quantity;
                    line.FromWarehouseCode = row.FromWhsCode;
                    line.WarehouseCode = row.ToWhsCode;
                    if (row.ManageType == "B")
                    {
                        line.BatchNumbers.BatchNumber = row.DistNumber;
                        line.BatchNumbers.Quantity = row.Quantity;
                    }
                    else if (row.ManageType == "S")
                        line.SerialNumbers.InternalSerialNumber = row.DistNumber;
                    // A bin allocation is added for the source and for the destination only where
                    // that bin number is above zero.
                    foreach (var (bin, action) in new[] { (row.FromBinAbs, BinActionTypeEnum.batFromWarehouse), (row.ToBinAbs, BinActionTypeEnum.batToWarehouse) })
                        if (bin > 0)
                            line.BinAllocations.AddBin(action, bin, row.Quantity, row.ManageType == "N" ? -1 : 0);
                }
                if (transfer.Add() != 0) throw new InvalidOperationException(conn.Company.GetLastErrorDescription());
                var docEntry = int.Parse(conn.Company.GetNewObjectKey());
                var suManager = new SUManager(conn);
                var last = Rows[Rows.Count - 1];
                var su = suManager.GetSU(last.SUCode);
                if (su != null)
                {
                    // What the rows took out of the unit; with some of its content left, the unit stays where that is.
                    var content = su.Childs[0].Properties.SelectMany(l => l.SubLines).ToList();
                    // Only rows of the last row's unit are subtracted. Each row lowers the first
                    // sub-line that has the same item and batch or serial number (null read as
                    // empty) and still has quantity; example: 10 in the unit, rows of 4 and 6
                    // leave 0.
                    foreach (var row in Rows.Where(r => r.SUCode == last.SUCode))
                    {
                        var sub = content.FirstOrDefault(c => c.GetValue<string>("ItemCode") == row.ItemCode && (c.GetValue<string>("DistNumber") ?? "") == (row.DistNumber ?? "")
                            && c.GetValue<double>("Quantity") > 0);
                        if (sub != null) sub["Quantity"] = sub.GetValue<double>("Quantity") - row.Quantity;
                    }
                    // With any quantity left the unit is saved where it is; with none it is
                    // transferred to the last row's warehouse and bin and registered with the
                    // stock transfer's DocEntry.
                    if (content.Any(c => c.GetValue<double>("Quantity") > 0))
                        suManager.SaveSU(su);
                    else
                        new IRManager(conn).SaveInventoryRegister(suManager.TransferSU(su, last.ToWhsCode, last.ToBinAbs, last.ToBinAbs > 0 ? conn.BinCode(last.ToBinAbs) : ""),
                            docEntry, (int)BoObjectTypes.oStockTransfer);
                }
                // In test mode the whole post, unit changes included, is rolled back and the
                // document's DocEntry is left as it was.
                conn.EndTransaction(test ? BoWfTransOpt.wf_RollBack : BoWfTransOpt.wf_Commit);
                if (!test) document.DocEntry = docEntry;
                Error = null;
                return Succeeded = true;
            }
            catch (Exception e)
            {
                // Rolls back only while the transaction is still open; a failed lock check returns
                // before reaching here, and Succeeded stays false.
                if (conn.InTransaction) conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                Error = e.Message;
                return false;
            }
        }
    }
}
