/*
 * Holds one process-wide client to the licence server, created on first use from the configured
 * host and port with an http scheme. It forwards licence approval, terminal checks, ERP credential
 * look-ups and scanner-code look-ups to that client. One lock guards both the singleton and the
 * client, and Reload drops the client so the next call builds a new one from the settings then
 * current.
 */
using System;
using System.Collections.Generic;
using CylaLia.ConfigurationWMS;
using CylaLia.License.Client;

namespace CylaLia.Base.Connection
{
    /// The WMS server's link to the licence server named in the settings (LicenseServerCylaLia, host:port).
    public class LicenceServerConnection
    {
        /// <summary>
        /// Guards both the singleton instance and the cached client.
        /// </summary>
        private static readonly object sync = new object();
        private static LicenceServerConnection manager;
        private LicenseServiceClient client;

        public static LicenceServerConnection Manager
        {
            get
            {
                // Created on first access; the lock keeps concurrent first calls from making two
                // instances.
                lock (sync) return manager ?? (manager = new LicenceServerConnection());
            }
        }

        private LicenseServiceClient Client
        {
            get
            {
                lock (sync)
                {
                    // Built only when needed, so a settings change takes effect after Reload. When
                    // the address is blank, the exception is thrown on each call and nothing is
                    // cached.
                    if (client == null)
                    {
                        var address = WMSConfiguration.Manager.LicenseServerCylaLia;
                        if (string.IsNullOrWhiteSpace(address)) throw new InvalidOperationException("No licence server is configured (LicenseServerCylaLia).");
                        client = new LicenseServiceClient("http://" + address);
                    }
                    return client;
                }
            }
        }

        /// Reconnects with the licence server address of the current settings.
        public void Reload()
        {
            lock (sync) client = null;
        }

        /// Asks the licence server to approve this WMS server; throws when it does not.
        public void AproveWMSServerLicense()
        {
            // Identifies this server by its machine name, and the server's refusal reason goes
            // into the exception message.
            if (!Client.ApproveServerLicense(Environment.MachineName, out var reason))
                throw new InvalidOperationException("The WMS server licence was not approved: " + reason);
        }

        public bool CheckTerminalLicense(string hardwareKey, string terminalName) => Client.CheckTerminalLicense(hardwareKey, terminalName);

        public KeyValuePair<string, string> GetSAPCredentials(string wmsUserName, string wmsPassword, string barcode) => Client.GetSAPCredentials(wmsUserName, wmsPassword, barcode);

        public string GetWMSUserNameFromScannerCode(string barcode) => Client.GetWMSUserNameFromScannerCode(barcode);
    }
}
