using CylaLia.Connection;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.Base.Tools
{
    public static class DocumentSeriesTool
    {
        /// The user's default series for the object type (NNM2), else the object's default series (ONNM.DfltSeries).
        public static int DefaultSeriesForUer(WMSConnection conn, string objectType)
        {
            int series = conn.ExecuteScalar<int>("SELECT T0.\"Series\" FROM \"NNM2\" T0 INNER JOIN \"OUSR\" T1 ON T1.\"USERID\" = T0.\"UserSign\" WHERE T0.\"ObjectCode\" = @p0 AND T1.\"USER_CODE\" = @p1",
                Args(objectType, conn.UserName));
            return series != 0 ? series : conn.ExecuteScalar<int>("SELECT \"DfltSeries\" FROM \"ONNM\" WHERE \"ObjectCode\" = @p0", Args(objectType));
        }
    }
}
