using System;
using System.Linq;
using CylaLia.Barcode.Decoder.Data;

namespace CylaLia.Barcode.Decoder
{
    /// Decodes a barcode with the company's decoders: the decoder whose prefix (and suffix) frame it gives the transaction number between them.
    public class Engine
    {
        private readonly BarcodeDecoderRepository repository;

        public Engine(BarcodeDecoderRepository repository) { this.repository = repository; }

        /// The decoded values, null when no decoder recognises the barcode.
        public DecodedBarcode Decode(string barcode)
        {
            if (string.IsNullOrEmpty(barcode)) return null;
            var decoder = repository.GetDecoders().FirstOrDefault(d => !string.IsNullOrEmpty(d.Prefix) && barcode.StartsWith(d.Prefix, StringComparison.Ordinal)
                && (string.IsNullOrEmpty(d.Suffix) || barcode.EndsWith(d.Suffix, StringComparison.Ordinal)) && barcode.Length > d.Prefix.Length + (d.Suffix ?? "").Length);
            if (decoder == null) return null;
            var result = new DecodedBarcode();
            result.Values[PrefixEnum.TransactionNumber] = barcode.Substring(decoder.Prefix.Length, barcode.Length - decoder.Prefix.Length - (decoder.Suffix ?? "").Length);
            return result;
        }
    }
}
