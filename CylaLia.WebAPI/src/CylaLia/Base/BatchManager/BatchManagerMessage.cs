using System.Net.Http;

namespace CylaLia.Base.BatchManager
{
    /// The batch queue check's answer: when StatusReturnMessage is set, MessageReturn goes back to the device instead of the scan.
    public class BatchManagerMessage
    {
        public bool StatusReturnMessage { get; set; }
        public HttpResponseMessage MessageReturn { get; set; }
    }
}
