/*
 * Finds where a pick order line's item can be issued from in the warehouse set through WhsCode,
 * while the base class totals what goods issue lines (IGE1) already took. GetBins reads
 * batch-level bin stock first, ordered by admission date and then bin code, and falls back to
 * plain bin stock when that finds nothing; both queries feed one mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;
using CylaLia.Core2.DI.Inventory;

namespace CylaLia.Base.ProductionIssue
{
    /// Goods issues (IGE1) made for a pick order line, and the bins to issue it from.
    public class ProductionIssueBuilder : MorLineBuilder<ProductionIssueBuilder>
    {
        public ProductionIssueBuilder() : base("IGE1") { }

        /// The bins of the warehouse holding the item: per batch (OBBQ) for a batch item, else per bin (OIBQ).
        public List<BinLocationInfo> GetBins(WMSConnection conn, string itemCode)
        {
            // WhsCode must be set before this call, since @p1 takes its value.
            var args = WMSConnection.Args(itemCode, whsCode);
            var rows = conn.ExecuteList(@"SELECT T0.""BinAbs"", T1.""BinCode"", T0.""OnHandQty"", T0.""SnBMDAbs"", T2.""InDate"" FROM ""OBBQ"" T0
                INNER JOIN ""OBIN"" T1 ON T1.""AbsEntry"" = T0.""BinAbs"" LEFT JOIN ""OBTN"" T2 ON T2.""AbsEntry"" = T0.""SnBMDAbs""
                WHERE T0.""ItemCode"" = @p0 AND T0.""WhsCode"" = @p1 AND T0.""OnHandQty"" <> 0 ORDER BY T2.""InDate"", T1.""BinCode""", args, out int count);
            // When the batch query returns no rows, such as for an item not managed by batch, the
            // lookup switches to OIBQ.
            if (count == 0)
                rows = conn.ExecuteList(@"SELECT T0.""BinAbs"", T1.""BinCode"", T0.""OnHandQty"", 0 AS ""SnBMDAbs"", NULL AS ""InDate"" FROM ""OIBQ"" T0
                    INNER JOIN ""OBIN"" T1 ON T1.""AbsEntry"" = T0.""BinAbs"" WHERE T0.""ItemCode"" = @p0 AND T0.""WhsCode"" = @p1 AND T0.""OnHandQty"" <> 0
                    ORDER BY T1.""BinCode""", args, out count);
            // The OIBQ query supplies SnBMDAbs 0 and a null InDate, which maps to
            // DateTime.MinValue; both BOS quantities start equal to the on-hand quantity.
            return rows.Select(r => new BinLocationInfo
            {
                BinAbsEntry = r.GetValue<int>("BinAbs"),
                BinCode = r.GetValue<string>("BinCode"),
                OnHandQty = r.GetValue<double>("OnHandQty"),
                BOSQuantity = r.GetValue<double>("OnHandQty"),
                BOSOnHandQty = r.GetValue<double>("OnHandQty"),
                MDAbsEntry = r.GetValue<int>("SnBMDAbs"),
                AdmissionDate = r.GetValue("InDate", DateTime.MinValue)
            }).ToList();
        }
    }
}
