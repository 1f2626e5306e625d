using System;
using CylaLia.Connection;

namespace CylaLia.Core.DI.Tools
{
    /// G/L accounts the ERP determines for a posting.
    public static class AccountPicker
    {
        /// The account a material issued from whsCode is booked to: the warehouse's decrease account (OWHS.DecreasGlAc; "" when none).
        public static string GetIssueAccount(string productCode, string productWhsCode, string itemCode, string whsCode, string token, DateTime date) =>
            ConnectionManager.Manager.GetConnection(token).ExecuteScalar<string>("SELECT \"DecreasGlAc\" FROM \"OWHS\" WHERE \"WhsCode\" = @p0", WMSConnection.Args(whsCode)) ?? "";
    }
}
