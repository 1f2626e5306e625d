using CylaLia.Connection;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.Base.Extensions.SU
{
    /// Storage unit look-ups on "@CT_WMS_OSTU" (U_Code, U_SSCC, U_Status: O open, C closed).
    public static class SUExtensions
    {
        /// Whether a unit that is not closed has that SSCC.
        public static bool SSCCCodeExist(this WMSConnection conn, string sscc) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"@CT_WMS_OSTU\" WHERE \"U_SSCC\" = @p0 AND \"U_Status\" <> 'C'", Args(sscc)) > 0;

        /// The code of the open unit whose code or SSCC is the value; else the value.
        public static string GetSUCode(this WMSConnection conn, string codeOrSscc) => Code(conn, codeOrSscc, " AND \"U_Status\" = 'O'");

        public static string GetSUCodeAnyStatus(this WMSConnection conn, string codeOrSscc) => Code(conn, codeOrSscc, "");

        /// Whether an open unit has that SSCC.
        public static bool SSCCCodeOpenExist(this WMSConnection conn, string sscc) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"@CT_WMS_OSTU\" WHERE \"U_SSCC\" = @p0 AND \"U_Status\" = 'O'", Args(sscc)) > 0;

        public static bool SUExistsSUCode(this WMSConnection conn, string suCode) => conn.SUExistsCode(suCode);

        public static bool SUExistsCode(this WMSConnection conn, string suCode) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = @p0", Args(suCode)) > 0;

        private static string Code(WMSConnection conn, string value, string filter) =>
            conn.ExecuteScalar<string>("SELECT \"U_Code\" FROM \"@CT_WMS_OSTU\" WHERE (\"U_Code\" = @p0 OR \"U_SSCC\" = @p0)" + filter + " ORDER BY \"U_Code\"", Args(value)) ?? value;
    }
}
