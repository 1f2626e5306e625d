namespace CylaLia.Barcode.Decoder
{
    /// A decoded scan with the errors met decoding it.
    public class DecodedBarcodeInformation
    {
        public DecodedBarcodeInformation(DecodedValues decodedValues, ErrorContainer errors)
        {
            DecodedValues = decodedValues;
            Errors = errors;
        }

        public DecodedValues DecodedValues { get; }
        public ErrorContainer Errors { get; }
    }
}
