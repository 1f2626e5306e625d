using CylaLia.Connection;

namespace CylaLia.WebAPI.Model
{
    /// The service's static company: the company of the request that used it last, reached through fresh connections (a new login of its user).
    public static class CompanyAccessHelper
    {
        private static WMSConnection staticCompany;

        public static WMSConnection UseAsStaticCompany(WMSConnection company) => staticCompany = company;

        /// A new connection to the static company.
        public static WMSConnection GetFreshStaticCompany()
        {
            var c = staticCompany ?? throw new CylaLia.Core.CoreException("No company has been used yet");
            var fresh = new WMSConnection(c.BaseInfo, c.UserName, c.Password, c.ServerName, c.DatabaseName, c.Token, true) { WMSUserName = c.WMSUserName };
            if (!fresh.Connected)
                throw new CylaLia.Core.CoreException(fresh.Company.GetLastErrorDescription());
            return fresh;
        }

        /// The request's connection counts as used when a fresh connection works for it.
        public static void UpdateAccess(this WMSConnection company, WMSConnection fresh) => company.LastUsed = fresh.LastUsed;
    }
}
