using System;
using CylaLia.Connection;

namespace CylaLia.Core.DI.Tools
{
    /// Values of the company connection registered under a token.
    public static class ConnectionHolder
    {
        /// The company's (database server's) date.
        public static DateTime GetCompanyDate(string token) => ConnectionManager.Manager.GetConnection(token).GetDBDateTime().Date;
    }
}
