using CylaLia.Connection;
using SAPbobsCOM;

namespace CylaLia.Core.Helpers
{
    public static class QueryTools
    {
        /// The code of the bin of that AbsEntry (OBIN), no row when there is none.
        public static Recordset Select_BinCodeByBinAbsEntry(WMSConnection connection, int binAbsEntry) =>
            connection.ExecuteQuery("SELECT \"BinCode\" FROM \"OBIN\" WHERE \"AbsEntry\" = @p0", WMSConnection.Args(binAbsEntry));
    }
}
