namespace CylaLia.Constants
{
    /// Names of the line values a return works with.
    public static class Fields
    {
        public const string WMSLineNum = "WMSLineNum";
        public const string Quantity = "Quantity";
        public const string OpenQuantity = "OpenQuantity";
        public const string QuantityCatchWeight = "QuantityCatchWeight";
        public const string UoMCatchWeight = "UoMCatchWeight";
        public const string Location = "Location";
    }
}
