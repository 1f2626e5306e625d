using CylaLia.Connection;

namespace CylaLia.WebAPI.Tools
{
    /// Look-ups of what pick and pack holds.
    public class PickAndPackQueries
    {
        /// Whether the unit (as itself or as the root of the units picked) has live pick and pack actions on a pick list not yet closed.
        public bool SUExistsInPickAndPack(string token, string suCode) =>
            ConnectionManager.Manager.GetConnection(token).ExecuteScalar<int>(@"SELECT COUNT(*) FROM ""@CT_WMS_OSUA"" a INNER JOIN ""OPKL"" p ON p.""AbsEntry"" = a.""U_TrnEntry""
                WHERE (a.""U_SUCode"" = @p0 OR a.""U_RootSU"" = @p0) AND a.""U_Status"" <> 'C' AND p.""Status"" <> 'C'", WMSConnection.Args(suCode)) > 0;
    }
}
