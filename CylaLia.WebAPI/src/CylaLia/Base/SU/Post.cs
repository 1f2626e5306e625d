using System;
using System.Linq;
using CylaLia.ConfigurationWMS;
using CylaLia.Connection;
using CylaLia.WMS.API.BusinessObjects;

namespace CylaLia.Base.SU
{
    /// Calls a method of a WMS service in a session of its own on a company: the arguments are the company database, the ERP user and password;
    /// the company's server is the one the WMS configuration lists for that database.
    public class Post
    {
        private WMS service;
        private string companyDb, userName, password;

        public Post WithService(WMS service)
        {
            this.service = service;
            return this;
        }

        public Post WithArguments(string companyDb, string userName, string password)
        {
            this.companyDb = companyDb;
            this.userName = userName;
            this.password = password;
            return this;
        }

        /// The method's answer; Error when the company is not configured, refuses the user or the method fails.
        public PostResult Execute(string method, object[] arguments)
        {
            var server = WMSConfiguration.Manager.Companies.FirstOrDefault(c => string.Equals(c.DatabaseName, companyDb, StringComparison.OrdinalIgnoreCase))?.ServerName;
            if (string.IsNullOrEmpty(server))
                return PostResult.Failed("The company " + companyDb + " is not configured");
            var conn = new WMSConnection(WMSBaseInfo.Manager, userName, password, server, companyDb, "", true);
            if (!conn.Connected)
                return PostResult.Failed(conn.Company.GetLastErrorDescription());
            try
            {
                service.Connection = conn;
                var found = service.GetType().GetMethod(method);
                if (found == null)
                    return PostResult.Failed("The service has no method " + method);
                return (PostResult)found.Invoke(service, arguments);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                return PostResult.Failed(e.InnerException?.Message ?? e.Message);
            }
            finally
            {
                conn.Company.Disconnect();
            }
        }
    }
}
