// Stand-in for the CylaLia licence server's terminal-user client (the server can't be had): no terminal user is licensed.
using System.Collections.Generic;

namespace CylaLia.License.Client
{
    public class LicenseServiceWmsPdcClient
    {
        public LicenseServiceWmsPdcClient(string address) { Address = address; }

        public string Address { get; }

        public List<TerminalUser> GetTerminalsUsers() => new List<TerminalUser>();
    }
}
