namespace CylaLia.Barcode.Decoder
{
    /// Application identifiers by their GS1 names.
    public static class Decoders
    {
        /// AI 410, ship to location (the customer's GLN).
        public const SupportedApplicationIdentifier SHIP_TO_LOCATION = SupportedApplicationIdentifier.Customer;
    }
}
