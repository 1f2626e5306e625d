using CylaLia.WebAPI.Model;

namespace CylaLia.Core
{
    /// One refused stock position: the message, its code and severity, and the detail with required and current quantity.
    public class ItemAvailabilityValidation
    {
        public string Message { get; set; }
        public string MessageCode { get; set; }
        public string Severity { get; set; }
        public LineDetail Detail { get; set; }
    }
}
