/*
 * Exercises the backend's identity and licence endpoints over HTTP through a hosted client,
 * against a test database. Credentials packs a key and the database settings into a Basic header,
 * and LicenceServer fills in the licence server setting only when it is empty, then reloads the
 * licence connection. Token registers one connection lazily and shares it across tests, while the
 * logout test registers its own so that ending it leaves the shared one alive. Configuration
 * values are static, so a setting changed by one test carries into later ones.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using CylaLia.Base.Connection;
using CylaLia.ConfigurationWMS;
using CylaLia.Connection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A1 login, company list, logout; A2 licence.</summary>
    public class IdentityTests
    {
        /// One registered connection for the class: the test company allows few connections.
        private static readonly Lazy<string> Token = new Lazy<string>(ServiceHost.Register);

        /// <summary>
        /// Joins the key, the literal T1, server, database name, user and password, with an
        /// apostrophe after each, then Base64-encodes the UTF-8 bytes: key HW-1 begins the text as
        /// HW-1'T1'.
        /// </summary>
        private static AuthenticationHeaderValue Credentials(string key) =>
            new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{key}'T1'{TestDatabase.Server}'{TestDatabase.Name}'{TestDatabase.User}'{TestDatabase.Password}'")));

        /// The settings name a licence server (its stand-in refuses every licence).
        private static void LicenceServer()
        {
            // An existing setting is kept, so Reload runs only when this method supplies the
            // value.
            if (!string.IsNullOrEmpty(WMSConfiguration.Manager.LicenseServerCylaLia)) return;
            WMSConfiguration.Manager.LicenseServerCylaLia = "127.0.0.1:8081";
            // Reloads so the licence connection reads the new setting before any request.
            LicenceServerConnection.Manager.Reload();
        }

        [Fact]
        public void LoginStopsAtTheTerminalLicenceCheck()
        {
            LicenceServer();
            var client = ServiceHost.Client();
            var confirm = new HttpRequestMessage(HttpMethod.Post, "api/ConfirmationUser");
            confirm.Headers.Authorization = Credentials("HW-1");
            // The body is read as JSON whether or not the call succeeds; a refused terminal still
            // yields an object whose PasswordWMS is empty.
            var identity = JObject.Parse(client.SendAsync(confirm).Result.Content.ReadAsStringAsync().Result);
            Assert.Equal("Terminal not licensed", (string)identity["ErrorMessage"]);
            Assert.Equal("", (string)identity["PasswordWMS"]);

            var login = new HttpRequestMessage(HttpMethod.Put, "api/binlocations/fillbincode") { Content = new StringContent("{}", Encoding.UTF8, "application/json") };
            login.Headers.Authorization = Credentials("HW-1");
            // The same credentials on an ordinary endpoint are refused with 401 and the licence
            // message as the body.
            var refused = client.SendAsync(login).Result;
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.Equal("Terminal not licensed", refused.Content.ReadAsStringAsync().Result);
            // A request with no Authorization header is refused with 401 as well.
            Assert.Equal(HttpStatusCode.Unauthorized, client.PutAsync("api/binlocations/fillbincode", new StringContent("{}", Encoding.UTF8, "application/json")).Result.StatusCode);
        }

        [Fact]
        public void CompanyListNamesTheCompaniesOfTheLandscapeServer()
        {
            LicenceServer();
            WMSConfiguration.Manager.SLDServerSAP = TestDatabase.Server + ":40000";
            var companies = JArray.Parse(ServiceHost.Client().GetAsync("api/CompanyList").Result.Content.ReadAsStringAsync().Result);
            // Single throws unless exactly one company lists the test database name in its Header
            // name/value pairs.
            var test = companies.Single(c => c["Header"].Any(p => (string)p["Name"] == "DatabaseName" && (string)p["Value"] == TestDatabase.Name));
            Assert.Contains(test["Header"], p => (string)p["Name"] == "CompanyName" && (string)p["Value"] == "Test company");
            Assert.Contains(test["Header"], p => (string)p["Name"] == "ServerName" && (string)p["Value"] == TestDatabase.Server);
        }

        [Fact]
        public void LogoutEndsTheSession()
        {
            // Registers its own connection, since logout removes the session it ends.
            var token = ServiceHost.Register();
            Assert.Equal(HttpStatusCode.NoContent, ServiceHost.Client(token).GetAsync("api/Identity/logout").Result.StatusCode);
            // After logout, the connection manager no longer returns a connection for the token.
            Assert.Null(ConnectionManager.Manager.Get(token));
            Assert.Equal("false", ServiceHost.Client().GetAsync("api/Identity/CheckIsMultiTenant").Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void LicenceWithoutFileIsTrialAndPublicKeyIsServed()
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "api/License");
            request.Headers.Add("HardwareKey", "HW-1");
            var response = ServiceHost.Client().SendAsync(request).Result;
            // Without a token the licence call is refused before any licence check.
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);

            // The first access registers the shared connection, and later tests reuse it.
            var token = Token.Value;
            request = new HttpRequestMessage(HttpMethod.Post, "api/License");
            request.Headers.Add("HardwareKey", "HW-1");
            response = ServiceHost.Client(token).SendAsync(request).Result;
            // No licence file: the trial, whose install date is read from the registry (absent here), gives way to the code's refusal.
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Equal("\"Invalid license\"", response.Content.ReadAsStringAsync().Result);
            Assert.Contains("does not have a valid license", string.Join("", response.Headers.GetValues("LicenseInfo")));

            // The public key arrives as a JSON string holding Base64 text that decodes to RSA key
            // XML.
            var key = JToken.Parse(ServiceHost.Client().GetAsync("api/license/publickey").Result.Content.ReadAsStringAsync().Result);
            Assert.Contains("<RSAKeyValue>", Encoding.UTF8.GetString(Convert.FromBase64String((string)key)));
        }
    }
}
