using CylaLia.Connection;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.WebAPI.Tools.Extensions
{
    public static partial class ItemsExtensions
    {
        /// Whether the batch or serial number of that name belongs to an item that the serialization add-on serializes (U_CTSRSerialization).
        public static bool IsSerializedItemByDistNumber(this WMSConnection conn, string distNumber) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OITM\" WHERE COALESCE(\"U_CTSRSerialization\", 'N') = 'Y' AND \"ItemCode\" IN "
                + "(SELECT \"ItemCode\" FROM \"OBTN\" WHERE \"DistNumber\" = @p0 UNION SELECT \"ItemCode\" FROM \"OSRN\" WHERE \"DistNumber\" = @p0)", Args(distNumber)) > 0;
    }
}
