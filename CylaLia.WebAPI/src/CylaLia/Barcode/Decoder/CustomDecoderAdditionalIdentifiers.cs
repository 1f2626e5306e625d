namespace CylaLia.Barcode.Decoder
{
    /// Further scanned values, by the GS1 application identifier they come in (company-internal 90-93, net weight in kg 3103).
    public enum CustomDecoderAdditionalIdentifiers
    {
        Custom1 = 90, AI_1 = 91, BatchAttribute1 = 92, BatchAttribute2 = 93, Lotnumber = 10, Manufacturerserialnumber = 21, CatchWeight = 3103
    }
}
