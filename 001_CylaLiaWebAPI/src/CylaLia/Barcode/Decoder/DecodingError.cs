namespace CylaLia.Barcode.Decoder
{
    /// Why a scan could not be decoded.
    public class DecodingError
    {
        public enum BarcodeDecodingErrorType
        {
            None, CheckDigitIncorrect, NotNumber
        }

        public string BarcodeError { get; set; }
        public string AdditionalInfo { get; set; }
        public string ParserInfo { get; set; }
        public BarcodeDecodingErrorType BarcodeDecodingError { get; set; }
    }
}
