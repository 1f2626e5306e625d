using CylaLia.Connection;

namespace CylaLia.Base.Tools
{
    public static class DocumentSeriesTool
    {
        /// The series a new document of the object type takes for the connection's user: the user's default (NNM2), else the object's (ONNM), else 0.
        public static int DefaultSeriesForUer(WMSConnection conn, string objectType) =>
            conn.ExecuteScalar<int>(@"SELECT COALESCE((SELECT MIN(T1.""Series"") FROM ""NNM2"" T1 INNER JOIN ""OUSR"" T2 ON T2.""USERID"" = T1.""UserSign"" WHERE T1.""ObjectCode"" = @p0 AND T2.""USER_CODE"" = @p1),
                (SELECT MIN(T0.""DfltSeries"") FROM ""ONNM"" T0 WHERE T0.""ObjectCode"" = @p0), 0)", WMSConnection.Args(objectType, conn.UserName));
    }
}
