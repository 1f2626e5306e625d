using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// Moves a storage unit of the counting, with the units inside it and all their counted content, to another warehouse and bin.
    public class ChangeWhsForSUAction : StockCountingAction
    {
        private readonly string suCode, whsCode, binAbs;

        public ChangeWhsForSUAction(string suCode, string whsCode, string binAbs)
        {
            this.suCode = suCode;
            this.whsCode = whsCode;
            this.binAbs = binAbs;
        }

        public override void Apply(WMSConnection conn, string code)
        {
            var units = new HashSet<string> { suCode };
            var nested = conn.ExecuteList("SELECT \"U_SUCode\", \"U_MasterSU\" FROM \"@CT_WMS_SCH1\" WHERE \"U_Code\" = @p0 AND \"U_ItemType\" = 'SU'", WMSConnection.Args(code), out int _);
            int before;
            do
            {
                before = units.Count;
                units.UnionWith(nested.Where(n => units.Contains(n.GetValue<string>("U_MasterSU"))).Select(n => n.GetValue<string>("U_SUCode")).ToList());
            } while (units.Count != before);
            foreach (var unit in units)
                conn.ExecuteNonquery("UPDATE \"@CT_WMS_SCH1\" SET \"U_WhsCode\" = @p0, \"U_BinAbs\" = @p1 WHERE \"U_Code\" = @p2 AND \"U_SUCode\" = @p3", WMSConnection.Args(whsCode, Bin(binAbs), code, unit));
        }
    }
}
