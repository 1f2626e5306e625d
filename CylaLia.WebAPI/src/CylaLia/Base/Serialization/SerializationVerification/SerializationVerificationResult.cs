using System.Net.Http;

namespace CylaLia.Base.Serialization.SerializationVerification
{
    /// The outcome of a check before a serialization document is saved: the message to send back, if any.
    public class SerializationVerificationResult
    {
        public SerializationVerificationResult(HttpResponseMessage messageReturn = null) { MessageReturn = messageReturn; }

        public bool StatusReturnMessage => MessageReturn != null;
        public HttpResponseMessage MessageReturn { get; }
    }
}
