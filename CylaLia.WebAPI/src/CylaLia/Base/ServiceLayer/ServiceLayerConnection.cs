/*
 * Signs in to the ERP's Service Layer and keeps the signed-in client per terminal session.
 * GetSericeLayerConnection returns the connection already stored in the session, or builds one
 * from the configured address, logs in with the connection's database, user and password, and
 * stores it only when the login succeeds.
 */
using System;
using System.Net.Http;
using System.Text;
using CylaLia.Base.Session;
using CylaLia.ConfigurationWMS;
using CylaLia.Connection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CylaLia.Base.ServiceLayer
{
    /// A session at the ERP's Service Layer (WMSConfiguration.ServiceLayerAddress) for the connection's company and user, kept in the terminal's session.
    public class ServiceLayerConnection
    {
        private readonly HttpClient client;

        private ServiceLayerConnection(string address)
        {
            // An address with or without a trailing slash gives the same base ending in
            // "/b1s/v1/"; that final slash is needed because a relative path such as "Login"
            // replaces the last segment of a base without one.
            client = new HttpClient { BaseAddress = new Uri(address.TrimEnd('/') + "/b1s/v1/") };
        }

        public string SessionId { get; private set; }

        /// The session's Service Layer connection, signed in on first use; null when no Service Layer is set or it refuses.
        public static ServiceLayerConnection GetSericeLayerConnection(WMSConnection conn, WMSSession session)
        {
            var existing = session?.Get<ServiceLayerConnection>("ServiceLayerConnection");
            if (existing != null) return existing;
            var address = WMSConfiguration.Manager.ServiceLayerAddress;
            if (string.IsNullOrEmpty(address)) return null;
            var slc = new ServiceLayerConnection(address);
            if (!slc.Login(conn.DatabaseName, conn.UserName, conn.Password)) return null;
            // Without a session nothing is stored, so each call signs in again; a refused login
            // returns before this line, so the next call tries again.
            session?.Set("ServiceLayerConnection", slc);
            return slc;
        }

        public static bool IsServiceLayerConnected(WMSConnection conn, WMSSession session) => GetSericeLayerConnection(conn, session) != null;

        private bool Login(string companyDb, string userName, string password)
        {
            var body = JsonConvert.SerializeObject(new { CompanyDB = companyDb, UserName = userName, Password = password });
            try
            {
                var response = client.PostAsync("Login", new StringContent(body, Encoding.UTF8, "application/json")).Result;
                if (!response.IsSuccessStatusCode) return false;
                SessionId = (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["SessionId"];
                // Every later request sent through this client carries the B1SESSION cookie.
                client.DefaultRequestHeaders.Add("Cookie", "B1SESSION=" + SessionId);
                return true;
            }
            catch (Exception)
            {
                // Network errors and unreadable replies count as a refused login, so callers get
                // null rather than an exception.
                return false;
            }
        }
    }
}
