using System.Collections;
using CylaLia.Connection;

namespace CylaLia.Tools.Resolver
{
    /// The bin a warehouse takes goods into when none is chosen: its default bin (OWHS.DftBinAbs).
    public static class BinCodeResolver
    {
        /// The default bin's code of the warehouse ("" when it has none); resolved: codes already looked up, by warehouse (may be null).
        public static string Resolve(WMSConnection conn, string whsCode, Hashtable resolved)
        {
            if (resolved != null && resolved.ContainsKey(whsCode ?? ""))
                return (string)resolved[whsCode ?? ""];
            string binCode = conn.ExecuteScalar<string>(@"SELECT T1.""BinCode"" FROM ""OWHS"" T0 INNER JOIN ""OBIN"" T1 ON T1.""AbsEntry"" = T0.""DftBinAbs"" WHERE T0.""WhsCode"" = @p0",
                WMSConnection.Args(whsCode)) ?? "";
            if (resolved != null)
                resolved[whsCode ?? ""] = binCode;
            return binCode;
        }
    }
}
