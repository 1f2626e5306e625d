using CylaLia.Connection;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.Base.Extensions
{
    public static class UDFExtensions
    {
        /// Whether the table has that user-defined field (CUFD; the field named with or without its "U_").
        public static bool UDFExistInTable(this WMSConnection conn, string table, string column) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"CUFD\" WHERE \"TableID\" = @p0 AND \"AliasID\" = @p1",
                Args(table, column != null && column.StartsWith("U_") ? column.Substring(2) : column)) > 0;
    }
}
