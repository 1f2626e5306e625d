using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.WebAPI.Model;

namespace CylaLia.WebAPI.BLL.Documents.InventoryTransfer
{
    /// The stock movements that would fill a transfer request, without posting anything.
    public static class InventoryTransfer
    {
        /// A copy of the request whose lines get as details the item's stock positions in the line's source
        /// warehouse (its bins with stock, else the warehouse), taken in bin order up to the line's required
        /// quantity (all the stock when the line asks for none).
        public static CylaLia.Core.InventoryTransfer QueryInventoryMovements(CylaLia.Core.InventoryTransfer iv, WMSConnection company)
        {
            var result = iv.Clone();
            foreach (var line in result.Lines)
            {
                var whsCode = line.Warehouse ?? line.FromWarehouse;
                double required = line.Uoms.Sum(u => u.RequiredQuantity ?? 0);
                double left = required;
                var positions = company.BinEnabled(whsCode)
                    ? company.ExecuteList("SELECT Q.\"BinAbs\", B.\"BinCode\", Q.\"OnHandQty\" FROM \"OIBQ\" Q INNER JOIN \"OBIN\" B ON B.\"AbsEntry\" = Q.\"BinAbs\" WHERE Q.\"ItemCode\" = @p0 AND Q.\"WhsCode\" = @p1 AND Q.\"OnHandQty\" > 0 ORDER BY B.\"BinCode\"",
                        WMSConnection.Args(line.ItemCode, whsCode), out _)
                        .Select(r => (Bin: r.Header.GetValue<int>("BinAbs"), Code: r.Header.GetValue<string>("BinCode"), OnHand: r.Header.GetValue<double>("OnHandQty"))).ToList()
                    : new List<(int Bin, string Code, double OnHand)> { (0, null, company.ItemSAPOnHandQuantityForWhs(line.ItemCode, whsCode)) };
                line.Details = new List<LineDetail>();
                foreach (var position in positions.Where(p => p.OnHand > 0))
                {
                    if (required > 0 && left <= 0)
                        break;
                    double quantity = required > 0 ? Math.Min(left, position.OnHand) : position.OnHand;
                    left -= quantity;
                    line.Details.Add(new LineDetail
                    {
                        ItemCode = line.ItemCode,
                        Warehouse = whsCode,
                        BinAbsEntry = position.Bin,
                        BinCode = position.Code,
                        BinActionEnabled = position.Bin > 0 ? "bd" : null,
                        CurrentQuantity = position.OnHand,
                        Quantity = quantity,
                        Uom = line.Uom,
                        FromUoM = line.Uom,
                        DistNumber = "",
                        ManagedBy = line.ManagedBy,
                        FromSUCode = line.FromSUCode,
                        SUCode = iv.SUCode
                    });
                }
            }
            return result;
        }
    }
}
