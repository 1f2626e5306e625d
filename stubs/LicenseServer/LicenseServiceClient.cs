// Stand-in for the CylaLia licence server's client (the server can't be had): it grants nothing, every request is refused.
using System;
using System.Collections.Generic;

namespace CylaLia.License.Client
{
    public class LicenseServiceClient
    {
        public LicenseServiceClient(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) throw new ArgumentException("No licence server address");
            Address = address;
        }

        public string Address { get; }

        /// The answer to the connection test; a licence server answers "OK", this stand-in never does.
        public string TestConnection() => "REFUSED: " + RefusalReason;

        public string RefusalReason => "the licence server at " + Address + " grants no licence";

        /// Approves this WMS server; refused, with the reason.
        public bool ApproveServerLicense(string serverName, out string reason)
        {
            reason = RefusalReason;
            return false;
        }

        public bool CheckTerminalLicense(string hardwareKey, string terminalName) => false;

        /// The ERP user and password of a WMS user; none are given out.
        public KeyValuePair<string, string> GetSAPCredentials(string wmsUserName, string wmsPassword, string barcode) => new KeyValuePair<string, string>("", "");

        public string GetWMSUserNameFromScannerCode(string barcode) => "";
    }
}
