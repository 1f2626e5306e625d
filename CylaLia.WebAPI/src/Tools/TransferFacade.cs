/*
 * Collects one ERP stock transfer and posts it through the DI API. Prepare must come first: it
 * binds the company, resets DocEntry and builds an empty record table. AddHeaderData sets the
 * partner, posting date and approver. Each AddRow appends one row to records and one batch/serial
 * table to details, and both lists share the row's index. RecordSAPDocument walks records by index
 * and reads details[i] for each one, then fills DocEntry once the ERP accepts the transfer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Core;
using CylaLia.Core.DI;
using CylaLia.ProcessForce.API;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Tools
{
    /// Builds one ERP stock transfer (OWTR/WTR1) from header data and rows (each with its batch/serial details),
    /// and posts it through the DI API with its batches, serials and bin allocations.
    public class TransferFacade
    {
        private WMSConnection company;
        private DataTable records;
        /// <summary>
        /// One batch/serial table per record at the same index; the field and container setters and
        /// the posting rely on this pairing.
        /// </summary>
        private readonly List<DataTable> details = new List<DataTable>();
        private string cardCode, approver;
        private DateTime postingDate;

        /// The posted transfer's DocEntry (0 until it is posted).
        public int DocEntry { get; private set; }

        /// Starts a new transfer of the company.
        public void Prepare(WMSConnection server)
        {
            company = server;
            DocEntry = 0;
            details.Clear();
            records = new DataTable("Records");
            // Columns are typed object, so a null value passed to Rows.Add is stored as DBNull.
            foreach (var column in new[] { "FromSUCode", "FromBinAbs", "FromWhsCode", "ToSUCode", "ToWhsCode", "ItemCode", "UomCode", "Quantity", "UnitPrice", "Barcode", "FromLicensePlateId", "Containers", "Fields" })
                records.Columns.Add(column, typeof(object));
        }

        /// Business partner, posting date with its time (hhmm, "0" none) and the approver of a non-interactive transfer.
        public void AddHeaderData(string businessPartnerCode, DateTime date, string nonInteractiveApprover, string documentTime)
        {
            cardCode = businessPartnerCode;
            approver = nonInteractiveApprover;
            // The time of the given date is dropped; only documentTime sets hours and minutes.
            postingDate = date.Date;
            // For "1430", hhmm is 1430, which adds 14 hours and 30 minutes; "0" or text that is
            // not a number keeps midnight.
            if (int.TryParse(documentTime, out int hhmm) && hhmm > 0)
                postingDate = postingDate.AddHours(hhmm / 100).AddMinutes(hhmm % 100);
        }

        public ItemVersion GetItemDetails(string itemCode) => ItemCache.Instance.GetItemDetails(company, itemCode, false);

        /// The bin an SU stands in in the warehouse, else the warehouse's default bin; 0 when none.
        public int GetDefaultBin(string whsCode, string suCode)
        {
            // Without an SU code the SU look-up is skipped. A bin found for the SU in that
            // warehouse wins over the warehouse's default bin.
            int bin = string.IsNullOrEmpty(suCode) ? 0 : company.ExecuteScalar<int>("SELECT \"U_BinAbs\" FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = @p0 AND \"U_WhsCode\" = @p1", WMSConnection.Args(suCode, whsCode));
            return bin > 0 ? bin : company.ExecuteScalar<int>("SELECT \"DftBinAbs\" FROM \"OWHS\" WHERE \"WhsCode\" = @p0", WMSConnection.Args(whsCode));
        }

        /// A row taken from the SU's bin of the source warehouse; its serials/batches are given as text (comma separated).
        public void AddRow(string fromSUCode, int fromUoMEntry, string fromWhsCode, string toSUCode, string toWhsCode, string itemCode, int itemNumInSale,
            List<MetadataContainer> containers, string barcode, string uomCode, double quantity, string uom, string fromLicensePlateId,
            string itemSerials, string itemSerialsFromTo, string mfrSerialNumbers, double? unitPrice)
        {
            // The source bin comes from the SU or the warehouse default, and uom is preferred over
            // uomCode.
            var table = AddRecord(fromSUCode, GetDefaultBin(fromWhsCode, fromSUCode), fromWhsCode, toSUCode, toWhsCode, itemCode, uom ?? uomCode, quantity, unitPrice, barcode, fromLicensePlateId, containers);
            // Numbers are split on commas or semicolons, trimmed, and empty pieces dropped: "A1,
            // A2;;A3" gives three numbers.
            var numbers = (itemSerials ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
            bool serial = GetItemDetails(itemCode).Item.ManageSerialNumbers == SAPbobsCOM.BoYesNoEnum.tYES;
            // A serial item gets 1 per number. A batch item shares the quantity evenly, so 6 over
            // three batches gives 2 each.
            foreach (var number in numbers)
                table.Rows.Add(number, serial ? 1 : quantity / numbers.Count);
        }

        /// A row taken from the given bin of the source warehouse; distNumber is its batch/serial ("" none).
        public void AddRow(string fromSUCode, int fromUoMEntry, int fromBinAbs, string fromWhsCode, string toSUCode, string toWhsCode, string itemCode, int itemNumInSale,
            List<MetadataContainer> containers, string barcode, string uomCode, double quantity, string uom, string fromLicensePlateId,
            string itemSerials, string itemSerialsFromTo, string mfrSerialNumbers, double? unitPrice, string distNumber)
        {
            var table = AddRecord(fromSUCode, fromBinAbs, fromWhsCode, toSUCode, toWhsCode, itemCode, uom ?? uomCode, quantity, unitPrice, barcode, fromLicensePlateId, containers);
            // An empty distNumber leaves the details table empty, so the posting allocates the
            // whole quantity in one step.
            if (!string.IsNullOrEmpty(distNumber))
                table.Rows.Add(distNumber, quantity);
        }

        private DataTable AddRecord(string fromSUCode, int fromBinAbs, string fromWhsCode, string toSUCode, string toWhsCode, string itemCode, string uom, double quantity,
            double? unitPrice, string barcode, string fromLicensePlateId, List<MetadataContainer> containers)
        {
            records.Rows.Add(fromSUCode, fromBinAbs, fromWhsCode, toSUCode, toWhsCode, itemCode, uom, quantity, unitPrice, barcode, fromLicensePlateId, containers,
                new Dictionary<string, object>());
            var table = new DataTable("Details");
            table.Columns.Add("DistNumber", typeof(string));
            table.Columns.Add("Quantity", typeof(double));
            details.Add(table);
            return table;
        }

        /// The batch/serial details of the row added last.
        public DataTable GetLastAddRowDetails() => details.Last();

        /// <summary>
        /// Like AddContainerValueToLastRecord, this needs at least one row, because LastFields
        /// reads index Count - 1.
        /// </summary>
        public void AddFieldValueToLastRecord(string name, SubBusinessItemContainer value) => LastFields()[name] = value;

        /// <summary>
        /// The container's batch is stored under its name with ".DistNumber" appended, beside the
        /// plain field values.
        /// </summary>
        public void AddContainerValueToLastRecord(string name, string distNumber) => LastFields()[name + ".DistNumber"] = distNumber;

        private Dictionary<string, object> LastFields() => (Dictionary<string, object>)records.Rows[records.Rows.Count - 1]["Fields"];

        /// Posts the transfer; a refusal of the ERP is thrown with its message.
        public void RecordSAPDocument()
        {
            // Every record becomes one line of a single transfer document.
            var transfer = (StockTransfer)company.Company.GetBusinessObject(BoObjectTypes.oStockTransfer);
            transfer.CardCode = cardCode;
            transfer.DocDate = postingDate;
            transfer.JournalMemo = approver;
            for (int i = 0; i < records.Rows.Count; i++)
            {
                var row = records.Rows[i];
                string itemCode = (string)row["ItemCode"], fromWhs = (string)row["FromWhsCode"], toWhs = (string)row["ToWhsCode"];
                double quantity = (double)row["Quantity"];
                // The header warehouses come from the first row. Later rows keep their own
                // warehouses on their lines only.
                if (string.IsNullOrEmpty(transfer.FromWarehouse))
                {
                    transfer.FromWarehouse = fromWhs;
                    transfer.ToWarehouse = toWhs;
                }
                var line = transfer.Lines;
                line.ItemCode = itemCode;
                line.Quantity = quantity;
                line.FromWarehouseCode = fromWhs;
                line.WarehouseCode = toWhs;
                // A null unit of measure was stored as DBNull, so this type test leaves UoMCode
                // unset.
                if (row["UomCode"] is string uom)
                    line.UoMCode = uom;
                var item = GetItemDetails(itemCode).Item;
                // The batch/serial numbers are read from the details table at the same index as
                // the record.
                var numbers = details[i].Rows.Cast<DataRow>().Select(r => (Dist: (string)r["DistNumber"], Quantity: (double)r["Quantity"])).ToList();
                // A record without a bin falls back to the SU's or the warehouse's default bin.
                // The destination bin is always found this way.
                int fromBin = (int)row["FromBinAbs"] > 0 ? (int)row["FromBinAbs"] : GetDefaultBin(fromWhs, row["FromSUCode"] as string);
                int toBin = GetDefaultBin(toWhs, row["ToSUCode"] as string);
                if (numbers.Count == 0)
                    Allocate(line.BinAllocations, fromWhs, fromBin, toWhs, toBin, quantity, -1);
                for (int n = 0; n < numbers.Count; n++)
                {
                    if (item.ManageSerialNumbers == SAPbobsCOM.BoYesNoEnum.tYES)
                    {
                        // A serial item gets quantity 1 per number, whatever quantity the details
                        // row holds.
                        line.SerialNumbers.InternalSerialNumber = numbers[n].Dist;
                        line.SerialNumbers.Quantity = 1;
                        line.SerialNumbers.Add();
                    }
                    else
                    {
                        line.BatchNumbers.BatchNumber = numbers[n].Dist;
                        line.BatchNumbers.Quantity = numbers[n].Quantity;
                        line.BatchNumbers.Add();
                    }
                    // Each number gets its own allocation. Index n links it to the nth serial or
                    // batch entry just added.
                    Allocate(line.BinAllocations, fromWhs, fromBin, toWhs, toBin, numbers[n].Quantity, n);
                }
                line.Add();
            }
            // A non-zero result means the ERP refused the transfer, and its last error text
            // becomes the exception message.
            if (transfer.Add() != 0)
                throw new ValidationException(company.Company.GetLastErrorDescription());
            // The new key is read only after a successful Add, so DocEntry stays 0 when the
            // posting fails.
            DocEntry = int.Parse(company.Company.GetNewObjectKey());
            ((DataModel.InventoryTransfer.Implementation.DataLayer)IoC.Instance.Resolve<DataModel.InventoryTransfer.Interfaces.IDataLayer>()).Recorded(company, DocEntry);
        }

        /// The from and to bin of a quantity, in the warehouses that keep bins.
        private void Allocate(StockTransferLinesBinAllocations bins, string fromWhs, int fromBin, string toWhs, int toBin, double quantity, int numberLine)
        {
            foreach (var side in new[] { (Whs: fromWhs, Bin: fromBin, Action: BinActionTypeEnum.batFromWarehouse), (Whs: toWhs, Bin: toBin, Action: BinActionTypeEnum.batToWarehouse) })
            {
                // A side is skipped when it has no bin or its warehouse does not use bins. A
                // transfer between two warehouses without bins therefore gets no allocations.
                if (side.Bin <= 0 || !company.BinEnabled(side.Whs))
                    continue;
                bins.AddBin(side.Action, side.Bin, quantity, numberLine);
            }
        }
    }
}
