using System.Collections.Generic;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Tools
{
    /// Stock counting helpers.
    public static class StockCountingTool
    {
        /// Records the counted storage unit in the inventory register of the counting (appended to register irCode when there is one).
        public static string SaveSUInventoryRegister(WMSConnection conn, LicensePlate licensePlate, int docEntry, int docType, string irCode)
        {
            var line = new SimpleBusinessItem();
            line["SUCode"] = licensePlate.SUCode;
            line["ItemType"] = "SU";
            line["WhsCode"] = licensePlate.WhsCode;
            return new IRManager(conn).SaveInventoryRegister(new List<SimpleBusinessItem> { line }, docEntry, docType, false, irCode ?? "");
        }
    }
}
