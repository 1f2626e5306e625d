using System.Linq;

namespace CylaLia.Barcode.Decoder
{
    public partial class BarcodeDecoder
    {
        /// The values of a scan (null for an empty one); with verifyCheckDigit, an SSCC with a wrong GS1 check digit throws CheckDigitException.
        public static DecodedValues DecodeBarcodeResult(string barcode, bool enableAreaCode, bool decodeDocument, bool decodeSSCC, bool decodeItem, bool verifyCheckDigit, bool? strict)
        {
            if (string.IsNullOrEmpty(barcode)) return null;
            var decoder = new BarcodeDecoder(DecoderType.CylaLia, "", "", null);
            decoder.Parse(barcode);
            var values = new[] { new BarcodeValue("", decoder.RawData) }
                .Concat(decoder.RecognizedIdentificationKeys.Where(k => decodeSSCC || k.Key != "00").Select(k => new BarcodeValue(k.Key, k.Value))).ToArray();
            string sscc = values.FirstOrDefault(v => v.Identifier == "00")?.Value;
            if (verifyCheckDigit && sscc != null && !CheckDigitValid(sscc)) throw new CheckDigitException(sscc);
            return new DecodedValues(values);
        }

        /// The GS1 mod-10 check: the last digit completes the weighted sum (3,1,3,... from the right) of the others to a multiple of 10.
        public static bool CheckDigitValid(string code)
        {
            if (code.Length < 2 || !code.All(char.IsDigit)) return false;
            int sum = 0;
            for (int i = code.Length - 2, w = 3; i >= 0; i--, w = 4 - w) sum += (code[i] - '0') * w;
            return (10 - sum % 10) % 10 == code[code.Length - 1] - '0';
        }
    }
}
