using System;

namespace CylaLia.Barcode.Decoder
{
    /// A scanned SSCC whose check digit does not match its other digits.
    public class CheckDigitException : Exception
    {
        public CheckDigitException(string code) : base("Check digit incorrect: " + code) { }
    }
}
