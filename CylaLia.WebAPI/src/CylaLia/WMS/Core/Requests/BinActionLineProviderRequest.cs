using System.Collections.Generic;
using CylaLia.WMS.API.Requests;

namespace CylaLia.WMS.Core.Requests
{
    /// The document whose lines that can take a bin action are asked for; Pk the keys of the lines the client has marked.
    public class BinActionLineProviderRequest
    {
        public BusinessItemRequest Content { get; set; }
        public List<string> Pk { get; set; } = new List<string>();
        public string WMSInstance { get; set; }
    }
}
