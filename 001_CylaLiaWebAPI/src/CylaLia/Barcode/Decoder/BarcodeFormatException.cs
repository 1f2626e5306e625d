using System;

namespace CylaLia.Barcode.Decoder
{
    /// A scan that gives no code.
    public class BarcodeFormatException : Exception
    {
        public BarcodeFormatException(string barcode) : base("Barcode not recognized: " + barcode) { }
    }
}
