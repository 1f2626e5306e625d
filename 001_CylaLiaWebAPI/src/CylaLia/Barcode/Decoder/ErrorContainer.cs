using System.Collections.Generic;

namespace CylaLia.Barcode.Decoder
{
    /// The errors met while decoding a scan.
    public class ErrorContainer
    {
        public string ErrorMessage { get; set; }
        public string InternalErrorMessage { get; set; }
        public List<DecodingError> Errors { get; } = new List<DecodingError>();

        public void addErrorToList(DecodingError error) => Errors.Add(error);
    }
}
