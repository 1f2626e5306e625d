using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using CylaLia.Base.Session;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.BusinessObjects;
using OpenNETCF.IoC;

namespace CylaLia.Connection
{
    /// The logged-in terminals: each client token maps to a connection; terminals of the same ERP user, company and WMS user share one.
    public partial class ConnectionManager
    {
        private readonly Dictionary<string, ConnectionData> byToken = new Dictionary<string, ConnectionData>();

        public static ConnectionManager Manager => RootWorkItem.Services.GetOrCreate<ConnectionManager>();

        /// Logs a terminal in after the identity checks: reuses or opens the ERP connection, registers it under a new token and sets up the terminal's scanner.
        public string Login(HttpRequestMessage request, IdentityModel identity)
        {
            var conn = GetByUserName(identity.UserNameSAP, identity.ServerName, identity.DatabaseName, identity.UserNameWMS)?.Connection;
            if (conn == null)
            {
                conn = new WMSConnection(WMSBaseInfo.Manager, identity.UserNameSAP, identity.PasswordSAP, identity.ServerName, identity.DatabaseName, "", true);
                if (!conn.Connected)
                    throw new InvalidOperationException(string.Format("Connection to company {0} failed: {1}", identity.DatabaseName, conn.Company.GetLastErrorDescription()));
            }
            var token = Guid.NewGuid().ToString("N");
            Register(token, conn, identity.UserNameWMS);
            IdentityTools.Manager.RegisterBarCodeScanner(request, conn, token);
            return token;
        }

        /// Registers an open connection under a token, with the session store of its company.
        public ConnectionData Register(string token, WMSConnection conn, string wmsUserName)
        {
            conn.WMSUserName = wmsUserName;
            if (string.IsNullOrEmpty(conn.Token)) conn.Token = token;
            var data = new ConnectionData { Token = token, UserName = conn.UserName, ServerName = conn.ServerName, DatabaseName = conn.DatabaseName, WMSUserName = wmsUserName, Connection = conn };
            lock (byToken) byToken[token] = data;
            var key = "SessionManager_" + conn.ServerName + "_" + conn.DatabaseName;
            lock (RootWorkItem.Items)
                if (RootWorkItem.Items.Get<SessionManager>(key) == null) RootWorkItem.Items.Add(new SessionManager(), key);
            return data;
        }

        public ConnectionData Get(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            lock (byToken)
            {
                if (!byToken.TryGetValue(token, out var data)) return null;
                data.LastUsed = data.Connection.LastUsed = DateTime.Now;
                return data;
            }
        }

        public WMSConnection GetConnection(string token) => Get(token)?.Connection;

        public ConnectionData UnRegister(string token)
        {
            lock (byToken)
            {
                if (token == null || !byToken.TryGetValue(token, out var data)) return null;
                byToken.Remove(token);
                return data;
            }
        }

        public ConnectionData GetByUserName(string userName, string serverName, string databaseName, string wmsUserName)
        {
            lock (byToken)
                return byToken.Values.FirstOrDefault(d => d.UserName == userName && d.ServerName == serverName && d.DatabaseName == databaseName && d.WMSUserName == wmsUserName);
        }

        /// Logs out every token idle for more than idleMinutes and closes connections no token uses any more.
        public void FreeUnusedConnection(int idleMinutes)
        {
            List<ConnectionData> idle;
            lock (byToken) idle = byToken.Values.Where(d => (DateTime.Now - d.LastUsed).TotalMinutes > idleMinutes).ToList();
            foreach (var data in idle)
            {
                UnRegister(data.Token);
                RootWorkItem.Items.Get<SessionManager>("SessionManager_" + data.ServerName + "_" + data.DatabaseName)?.RemoveSession(data.Token);
                bool used;
                lock (byToken) used = byToken.Values.Any(d => d.Connection == data.Connection);
                if (!used)
                {
                    CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(data.Connection);
                    data.Connection.Disconnect();
                }
            }
        }

        /// The connection of the terminal served last: the authorization of each request marks its token used (Get).
        public WMSConnection LastUsedConnection
        {
            get
            {
                lock (byToken)
                    return byToken.Values.OrderByDescending(d => d.LastUsed).FirstOrDefault()?.Connection;
            }
        }
    }
}
