using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.BaseLayer.DI;
using CylaLia.Base.Extensions;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using Newtonsoft.Json.Linq;

namespace CylaLia.Base
{
    /// Saves a posted inventory transfer (groups PickItems, or Items on a transfer from a request or pick list, and PutAwayItems) as the ERP's stock transfer.
    public class InventoryTransferService
    {
        private readonly WMSConnection conn;

        public InventoryTransferService(WMSConnection conn)
        {
            this.conn = conn;
        }

        /// Adds the stock transfer (OWTR/WTR1 with batches, serial numbers and bin allocations) and returns its DocEntry. Each pick line is a transfer line from
        /// its FromWhsCode (else WhsCode) and bin to the warehouse and bins (ToBinAbs, else their "to" bin allocations) of the put-away lines of its item (else its ToWhsCode);
        /// without pick lines each put-away line is a transfer line of its own. A unit taken whole and put away goes as its content lines and stands where it was put.
        public int SaveDocument(BusinessItem document)
        {
            var picks = document.SubItems[ContainerItems.PickItems] ?? document.SubItems["Items"];
            var putAways = document.SubItems[ContainerItems.PutAwayItems] ?? new List<SubBusinessItemContainer>();
            var transfer = (StockTransfer)conn.Company.GetBusinessObject(BoObjectTypes.oStockTransfer);
            try
            {
                transfer.Series = DocumentSeriesTool.DefaultSeriesForUer(conn, ((int)BoObjectTypes.oStockTransfer).ToString());
                // A unit taken whole (AddSU) and put away (its ToWhsCode) goes as its content lines, from its warehouse and bin to where it was put;
                // the unit's own line (ItemType SU) and what of an item only the units hold (Quantity 0, the rest in QtyInSU) are no lines of their own.
                var units = document.LicensePlates.Where(u => u.GetValue("ActionAtTransactionEnd", "") == "AddSU" && !string.IsNullOrEmpty(u.GetValue<string>("ToWhsCode"))).ToList();
                var unitLines = units.SelectMany(u => u.Childs[0].Properties.Where(l => l.GetValue("ItemType", "IT") != "SU").Select(l => (u, l)));
                foreach (var line in (picks ?? putAways).Where(l => l.GetValue("ItemType", "IT") != "SU" && l.GetValue<double>("Quantity") > 0))
                {
                    var itemCode = line.GetValue<string>("ItemCode");
                    var quantity = line.GetValue<double>("Quantity");
                    var targets = picks == null ? new List<SubBusinessItemContainer> { line } : putAways.FindAll(p => p.GetValue<string>("ItemCode").EqualsICIC(itemCode)
                        && (!p.Exists("WMSLineNum") || !line.Exists("WMSLineNum") || p.GetValue<int>("WMSLineNum") == line.GetValue<int>("WMSLineNum")));
                    var lines = transfer.Lines;
                    lines.ItemCode = itemCode;
                    lines.Quantity = quantity;
                    lines.FromWarehouseCode = line.GetValue("FromWhsCode", line.GetValue<string>("WhsCode"));
                    lines.WarehouseCode = targets.Select(p => p.GetValue<string>("ToWhsCode")).FirstOrDefault(w => !string.IsNullOrEmpty(w)) ?? line.GetValue<string>("ToWhsCode");
                    if (string.IsNullOrEmpty(transfer.FromWarehouse)) transfer.FromWarehouse = lines.FromWarehouseCode;
                    if (string.IsNullOrEmpty(transfer.ToWarehouse)) transfer.ToWarehouse = lines.WarehouseCode;
                    // A line taken from a transfer request (its BaseDocEntry and BaseDocLineNum) is based on the request's line.
                    if (line.GetValue("BaseDocEntry", 0) > 0 && line.GetValue("BaseDocType", (int)BoObjectTypes.oInventoryTransferRequest) == (int)BoObjectTypes.oInventoryTransferRequest)
                    {
                        lines.BaseType = (int)BoObjectTypes.oInventoryTransferRequest;
                        lines.BaseEntry = line.GetValue<int>("BaseDocEntry");
                        lines.BaseLine = line.GetValue<int>("BaseDocLineNum");
                    }

                    // The line's batches or serial numbers: its sub lines with a DistNumber. A bin allocation of such an item goes with the row
                    // of its sub line (LineId), found by number.
                    var numbers = line.SubLines.Where(s => !string.IsNullOrEmpty(s.GetValue<string>("DistNumber"))).ToList();
                    foreach (var sub in numbers)
                    {
                        if (line.GetValue("ManageType", "").EqualsICIC("S"))
                        {
                            lines.SerialNumbers.InternalSerialNumber = sub.GetValue<string>("DistNumber");
                            lines.SerialNumbers.Add();
                        }
                        else
                        {
                            lines.BatchNumbers.BatchNumber = sub.GetValue<string>("DistNumber");
                            lines.BatchNumbers.Quantity = sub.GetValue("Quantity", 0d);
                            lines.BatchNumbers.Add();
                        }
                    }
                    int Row(SubBusinessItemContainer owner, SubBusinessItemContainer bin)
                    {
                        var sub = owner.SubLines.FirstOrDefault(s => s.Exists("LineId") && bin.Exists("LineId") && s.GetValue<int>("LineId") == bin.GetValue<int>("LineId"));
                        return sub == null ? -1 : numbers.FindIndex(n => n.GetValue<string>("DistNumber").EqualsICIC(sub.GetValue("DistNumber", sub.GetValue<string>("SerialNumber"))));
                    }

                    // Source bins: the line's BinAllocation ({"BinAbsEntry", "Quantity"}), else its bin allocations, else its BinAbs.
                    var allocation = line.GetValue<JObject>("BinAllocation");
                    var fromBins = allocation?["BinAbsEntry"] != null ? new List<(int, double, int)> { ((int)allocation["BinAbsEntry"], (double?)allocation["Quantity"] ?? quantity, -1) }
                        : line.BinAllocations.Select(b => (b.GetValue<int>("BinAbsEntry"), b.GetValue("Quantity", quantity), Row(line, b))).ToList();
                    if (fromBins.Count == 0) fromBins.Add((line.GetValue("BinAbs", 0), quantity, -1));
                    foreach (var (bin, qty, row) in fromBins.Where(b => b.Item1 > 0))
                        lines.BinAllocations.AddBin(BinActionTypeEnum.batFromWarehouse, bin, qty, row);
                    foreach (var target in targets.Where(p => p.GetValue("ToBinAbs", 0) > 0))
                        lines.BinAllocations.AddBin(BinActionTypeEnum.batToWarehouse, target.GetValue<int>("ToBinAbs"), target.GetValue("Quantity", quantity));
                    // A put-away line of the scan workflow keeps its to-bins in its bin allocations (BinAction "to").
                    foreach (var target in targets.Where(p => p.GetValue("ToBinAbs", 0) <= 0))
                        foreach (var bin in target.BinAllocations.Where(b => b.GetValue("BinAction", "") == "to"))
                            lines.BinAllocations.AddBin(BinActionTypeEnum.batToWarehouse, bin.GetValue<int>("BinAbsEntry"), bin.GetValue("Quantity", quantity), Row(target, bin));
                    lines.Add();
                }
                foreach (var (unit, content) in unitLines)
                {
                    var lines = transfer.Lines;
                    lines.ItemCode = content.GetValue<string>("ItemCode");
                    lines.Quantity = content.GetValue<double>("Quantity");
                    lines.FromWarehouseCode = unit.GetValue<string>("WhsCode");
                    lines.WarehouseCode = unit.GetValue<string>("ToWhsCode");
                    if (string.IsNullOrEmpty(transfer.FromWarehouse)) transfer.FromWarehouse = lines.FromWarehouseCode;
                    if (string.IsNullOrEmpty(transfer.ToWarehouse)) transfer.ToWarehouse = lines.WarehouseCode;
                    if (unit.GetValue("BinAbs", 0) > 0) lines.BinAllocations.AddBin(BinActionTypeEnum.batFromWarehouse, unit.GetValue<int>("BinAbs"), lines.Quantity);
                    if (unit.GetValue("ToBinAbs", 0) > 0) lines.BinAllocations.AddBin(BinActionTypeEnum.batToWarehouse, unit.GetValue<int>("ToBinAbs"), lines.Quantity);
                    lines.Add();
                }
                if (transfer.Add() != 0)
                    throw new Exception(conn.Company.GetLastErrorDescription());
                var docEntry = int.Parse(conn.Company.GetNewObjectKey());
                // The units stand where they were put, as the quick transfer leaves its unit (SUQuickTranferController's Post).
                var suManager = new SU.SUManager(conn);
                var irLines = units.SelectMany(u => suManager.TransferSU(u, u.GetValue<string>("ToWhsCode"), u.GetValue("ToBinAbs", 0), u.GetValue("ToBinCode", ""))).ToList();
                if (irLines.Count > 0) new SU.IRManager(conn).SaveInventoryRegister(irLines, docEntry, (int)BoObjectTypes.oStockTransfer);
                return docEntry;
            }
            finally
            {
                transfer.Dispose();
            }
        }

    }
}
