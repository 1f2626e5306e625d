using CylaLia.Connection;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.WebAPI.Tools.Extensions
{
    /// Look-ups on the pick list's bin and batch/serial rows (PKL2).
    public static class PickAndPackExtensions
    {
        /// The PKL2 row of that pick list line for the item, batch/serial entry (0 = none) and bin; -1 when there is none.
        public static int GetPkl2LinNum(this WMSConnection conn, int pickAbsEntry, int pickLineNum, string itemCode, int snBEntry, int binAbs) =>
            conn.ExecuteScalar<int>("SELECT COALESCE(MAX(\"Pkl2LinNum\"), -1) FROM \"PKL2\" WHERE \"AbsEntry\" = @p0 AND \"PickEntry\" = @p1 AND \"ItemCode\" = @p2 AND COALESCE(\"SnBEntry\", 0) = @p3 AND \"BinAbs\" = @p4",
                Args(pickAbsEntry, pickLineNum, itemCode, snBEntry, binAbs));
    }
}
