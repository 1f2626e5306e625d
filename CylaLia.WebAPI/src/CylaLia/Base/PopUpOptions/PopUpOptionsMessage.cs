using System.Net.Http;

namespace CylaLia.Base.PopUpOptions
{
    /// A pop-up check's answer: when StatusOK is false, MessageReturn (the question) goes back to the device.
    public class PopUpOptionsMessage
    {
        public bool StatusOK { get; set; } = true;
        public HttpResponseMessage MessageReturn { get; set; }
    }
}
