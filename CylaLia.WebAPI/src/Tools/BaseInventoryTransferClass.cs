/*
 * Turns the selected @CT_WMS_OWSP rows into one ERP stock transfer, then moves the storage units
 * named in those rows. The method reads the rows, fills one transfer line per row, and adds the
 * document. Only after a successful add does it read the new key, move the units and save register
 * lines against that key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.Extensions;
using CylaLia.BaseLayer.DI;

namespace CylaLia.WebAPI.Tools
{
    /// Generates the stock transfer of the rows selected in @CT_WMS_OWSP (U_CT_WMS_Selected 'S') that have a target bin.
    public class BaseInventoryTransferClass
    {
        public InventoryMoveTypes CylaLia_WMS_InventoryMoveType { get; set; }
        public WMSObjectTypes CylaLia_WMS_InventoryItems { get; set; }

        /// One stock transfer (OWTR/WTR1) in the rows' warehouse, each row a line from its bin to the target bin with its batch or serial;
        /// when the ERP adds it, the rows' storage units move to the target bin (their register lines kept for the transfer) and the rows
        /// leave the selection. A refusal stays the company's last error.
        public void InogenerateMode_InventoryTransferBase(WMSConnection connection, InventoryMoveTypes moveType)
        {
            // Rows are ordered by Code, so transfer lines follow that order; rows with ToBin 0 are
            // left out.
            var rows = connection.ExecuteList(@"SELECT ""Code"", ""Object"" AS ""ItemCode"", ""U_CT_WMS_AbsEntry"" AS ""SUEntry"", ""U_CT_WMS_BatchNumber"" AS ""BatchNumber"",
                ""U_CT_WMS_SystemSerialNumber"" AS ""SysNumber"", ""U_CT_WMS_Qty"" AS ""Qty"", ""U_CT_WMS_FromBinAbsEntry"" AS ""FromBin"", ""U_CT_WMS_WhsCode"" AS ""WhsCode"",
                ""U_CT_WMS_ToBinAbsEntry"" AS ""ToBin"" FROM ""@CT_WMS_OWSP"" WHERE ""U_CT_WMS_Selected"" = 'S' AND ""U_CT_WMS_ToBinAbsEntry"" <> 0 ORDER BY ""Code""");
            // The query always runs, but nothing is built for an empty selection or for any move
            // type other than InventoryTransfer.
            if (rows.Count == 0 || moveType != InventoryMoveTypes.InventoryTransfer) return;
            var transfer = (StockTransfer)connection.Company.GetBusinessObject(BoObjectTypes.oStockTransfer);
            // Both header warehouses come from the first row, since the move is between bins.
            transfer.FromWarehouse = transfer.ToWarehouse = rows[0].GetValue<string>("WhsCode");
            var line = transfer.Lines;
            foreach (var row in rows)
            {
                double qty = row.GetValue<double>("Qty");
                line.ItemCode = row.GetValue<string>("ItemCode");
                line.Quantity = qty;
                line.FromWarehouseCode = line.WarehouseCode = row.GetValue<string>("WhsCode");
                // baseLine stays -1 for a row with neither batch nor serial; otherwise 0 ties the
                // bin allocations to the line's first batch or serial entry.
                int baseLine = -1;
                if (!string.IsNullOrEmpty(row.GetValue<string>("BatchNumber")))
                {
                    line.BatchNumbers.BatchNumber = row.GetValue<string>("BatchNumber");
                    line.BatchNumbers.Quantity = qty;
                    line.BatchNumbers.Add();
                    baseLine = 0;
                }
                else if (row.GetValue<int>("SysNumber") > 0)
                {
                    line.SerialNumbers.SystemSerialNumber = row.GetValue<int>("SysNumber");
                    line.SerialNumbers.Add();
                    baseLine = 0;
                }
                // Both allocations carry the full row quantity: Qty 5 from bin 12 to bin 30 takes
                // 5 from 12 and puts 5 on 30.
                line.BinAllocations.AddBin(BinActionTypeEnum.batToWarehouse, row.GetValue<int>("ToBin"), qty, baseLine);
                line.BinAllocations.AddBin(BinActionTypeEnum.batFromWarehouse, row.GetValue<int>("FromBin"), qty, baseLine);
                line.Add();
            }
            // A nonzero result means the ERP refused the document, and no unit is moved.
            if (transfer.Add() != 0) return;
            int docEntry = int.Parse(connection.Company.GetNewObjectKey());
            var suManager = new SUManager(connection);
            var irLines = new List<SimpleBusinessItem>();
            // Rows are grouped by unit so each unit moves once, to its first row's bin; rows
            // without a unit move only in the ERP.
            foreach (var unit in rows.Where(r => r.GetValue<int>("SUEntry") > 0).GroupBy(r => r.GetValue<int>("SUEntry")))
            {
                string suCode = connection.ExecuteScalar<string>("SELECT \"U_Code\" FROM \"@CT_WMS_OSTU\" WHERE \"DocEntry\" = @p0", WMSConnection.Args(unit.Key));
                int toBin = unit.First().GetValue<int>("ToBin");
                // A DocEntry with no @CT_WMS_OSTU row is skipped.
                if (!string.IsNullOrEmpty(suCode))
                    irLines.AddRange(suManager.TransferSU(new LicensePlate { SUCode = suCode }, unit.First().GetValue<string>("WhsCode"), toBin,
                        connection.ExecuteScalar<string>("SELECT \"BinCode\" FROM \"OBIN\" WHERE \"AbsEntry\" = @p0", WMSConnection.Args(toBin))));
            }
            if (irLines.Count > 0) new IRManager(connection).SaveInventoryRegister(irLines, docEntry, (int)BoObjectTypes.oStockTransfer);
        }
    }
}
