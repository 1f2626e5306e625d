/*
 * Parse clears the last result and then, by how the cleaned scan starts, hands it to one parser.
 * That parser fills RecognizedIdentificationKeys, keyed by identifier text, and sets IsGS1 once it
 * recognises a value. The getters read that dictionary, and some fall back to RawData when the
 * scan was not GS1. Every getter reflects the last Parse, so Parse must run before them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CylaLia.Barcode.Decoder
{
    /// Splits a scan into its values: GS1 application identifiers ("]C1..." / FNC1 / "(01)...(10)..."), Odette data identifiers ("[)>..."), or the plain code.
    public partial class BarcodeDecoder
    {
        private const char GS = '\u001d';
        /// <summary>
        /// Identifiers whose values have a set length and need no separator after them.
        /// </summary>
        private static readonly Dictionary<string, int> FixedLengths = new Dictionary<string, int>
        {
            { "00", 18 }, { "01", 14 }, { "02", 14 }, { "11", 6 }, { "12", 6 }, { "13", 6 }, { "15", 6 }, { "16", 6 }, { "17", 6 }, { "20", 2 },
            { "410", 13 }, { "411", 13 }, { "412", 13 }, { "413", 13 }, { "414", 13 }, { "415", 13 }, { "416", 13 }
        };
        /// <summary>
        /// Identifiers whose values run up to the next separator or to the end of the data.
        /// </summary>
        private static readonly string[] VariableAIs = { "10", "21", "22", "30", "37", "90", "91", "92", "93", "94", "95", "96", "97", "98", "99", "240", "241", "250", "251", "400", "401", "403", "420", "421" };
        /// <summary>
        /// Maps each Odette data identifier to the identifier its value is stored under, so "1T"
        /// lands under "10" and GetBatch reads it.
        /// </summary>
        private static readonly Dictionary<string, string> OdetteIdentifiers = new Dictionary<string, string>
        {
            { "1J", "00" }, { "5J", "00" }, { "6J", "00" }, { "P", "01" }, { "1T", "10" }, { "H", "10" }, { "S", "21" }, { "Q", "30" }, { "K", "400" }, { "V", "93" }
        };

        private readonly string prefix, suffix;
        private readonly char groupSeparator;

        public BarcodeDecoder(DecoderType decoder, string prefix, string suffix, string groupSeparator)
        {
            Decoder = decoder;
            this.prefix = prefix ?? "";
            this.suffix = suffix ?? "";
            // Only the first character of the configured separator is used; when none is given,
            // the ASCII group separator is used.
            this.groupSeparator = string.IsNullOrEmpty(groupSeparator) ? GS : groupSeparator[0];
            // Fixed-length identifiers are listed with their length and variable ones with 0.
            IdentificationKeys = FixedLengths.Select(k => new IdentificationKey(k.Key, k.Value)).Concat(VariableAIs.Select(a => new IdentificationKey(a, 0))).ToList();
        }

        public DecoderType Decoder { get; }
        public List<IdentificationKey> IdentificationKeys { get; }
        public string RawData { get; private set; } = "";
        public bool IsGS1 { get; private set; }
        /// The values found in the last scan, by identifier ("10" = batch ...).
        public Dictionary<string, string> RecognizedIdentificationKeys { get; private set; } = new Dictionary<string, string>();

        public BarcodeDecoder Clone()
        {
            // The copy shares IdentificationKeys but gets its own dictionary of found values.
            var copy = (BarcodeDecoder)MemberwiseClone();
            copy.RecognizedIdentificationKeys = new Dictionary<string, string>(RecognizedIdentificationKeys);
            return copy;
        }

        /// Decodes a scan; true when it gave identifiers.
        public bool Parse(char[] data) => Parse(new string(data ?? new char[0]));

        public bool Parse(string data)
        {
            data = data ?? "";
            // The prefix and suffix are removed before any format test, and trailing CR/LF is
            // removed after them.
            if (prefix.Length > 0 && data.StartsWith(prefix)) data = data.Substring(prefix.Length);
            if (suffix.Length > 0 && data.EndsWith(suffix)) data = data.Substring(0, data.Length - suffix.Length);
            data = data.TrimEnd('\r', '\n');
            RawData = data;
            RecognizedIdentificationKeys = new Dictionary<string, string>();
            IsGS1 = false;
            // The three-character symbology markers are cut off before GS1 parsing. A scan that
            // fits no branch keeps no keys, and IsGS1 stays false.
            if (data.StartsWith("[)>")) ParseOdette(data);
            else if (data.StartsWith("]C1") || data.StartsWith("]d2") || data.StartsWith("]Q3")) ParseGS1(data.Substring(3));
            else if (data.Length > 0 && (data[0] == GS || data[0] == groupSeparator)) ParseGS1(data.Substring(1));
            else if (data.StartsWith("(") && data.IndexOf(')') > 1) ParseBracketed(data);
            return RecognizedIdentificationKeys.Count > 0;
        }

        public bool HasValue(SupportedApplicationIdentifier id) => RecognizedIdentificationKeys.ContainsKey(Key(id));

        public string GetValue(SupportedApplicationIdentifier id) => RecognizedIdentificationKeys.TryGetValue(Key(id), out var v) ? v : null;

        public bool HasValue(CustomDecoderAdditionalIdentifiers id) => HasValue((SupportedApplicationIdentifier)(int)id);

        public string GetValue(CustomDecoderAdditionalIdentifiers id) => GetValue((SupportedApplicationIdentifier)(int)id);

        public double GetQuantity()
        {
            // Uses "30", else "37". The result is 0 when neither is present or the value is not an
            // invariant-culture number.
            var q = Value("30") ?? Value("37");
            return q != null && double.TryParse(q, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        }

        /// The batch (AI 10); with the GS1 option set, joined to the expiry date (AI 17) by the configured separator.
        public string GetBatch()
        {
            var batch = Value("10");
            // With the setting on, batch "AB12", expiry "X" and separator "-" give "AB12-X".
            // Without "17", only the batch is returned.
            if (batch != null && BarcodeFactory.Setting<bool>("ScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate") && Value("17") != null)
                batch += BarcodeFactory.Setting<string>("ScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator") + Value("17");
            return batch;
        }

        public string GetSerial() => Value("21");
        public string GetSUSSCC() => Value("00");
        public string GetSUIdentifier() => Value("00") ?? RawData;
        /// <summary>
        /// For a GS1 scan without the identifier, these return null rather than RawData.
        /// </summary>
        public string GetDocNumber() => Value("400") ?? (IsGS1 ? null : RawData);
        public string GetBinOrWhsCode() => Value("9001") ?? Value("9002") ?? (IsGS1 ? null : RawData);
        public string GetFilterText() => IsGS1 ? GetItemCodeIdentifier() : RawData;

        /// The item's GTIN (AI 01/02), without leading zeros when configured; the plain code for a non-GS1 scan.
        public string GetItemCodeIdentifier()
        {
            var gtin = Value("01") ?? Value("02");
            if (gtin == null) return IsGS1 ? null : RawData;
            // With the setting on, "00012345" becomes "12345".
            return BarcodeFactory.Setting<bool>("CommonGS1ScannnerStartTrimZeroWhenUsePrefixGTIN") ? gtin.TrimStart('0') : gtin;
        }

        private string Value(string ai) => RecognizedIdentificationKeys.TryGetValue(ai, out var v) ? v : null;

        /// <summary>
        /// Pads to at least two digits, so 1 gives "01" and 9001 gives "9001".
        /// </summary>
        private static string Key(SupportedApplicationIdentifier id) => ((int)id).ToString("00", CultureInfo.InvariantCulture);

        /// <summary>
        /// For "01" plus 14 digits, then "10AB12", a separator and "21X7", the result is "01" with
        /// the 14 digits, "10" = "AB12" and "21" = "X7".
        /// </summary>
        private void ParseGS1(string data)
        {
            int i = 0;
            while (i < data.Length)
            {
                if (data[i] == GS || data[i] == groupSeparator) { i++; continue; }
                string ai = FindAI(data, i);
                // An unknown identifier stops parsing, and the values read before it are kept.
                if (ai == null) return;
                IsGS1 = true;
                i += ai.Length;
                // A four-character identifier takes 6 characters. A fixed length is cut short at
                // the end of the data.
                int length = FixedLengths.TryGetValue(ai, out var l) ? l : ai.Length == 4 ? 6 : -1;
                int end = length > 0 ? Math.Min(i + length, data.Length) : IndexOfSeparator(data, i);
                // A four-character identifier is stored under its first three characters, so
                // "3103" is stored as "310".
                RecognizedIdentificationKeys[ai.Length == 4 ? ai.Substring(0, 3) : ai] = data.Substring(i, end - i);
                i = end;
            }
        }

        private static string FindAI(string data, int i)
        {
            // Two-character identifiers are tried before three-character ones, and the
            // four-character form is tried last.
            foreach (int n in new[] { 2, 3 })
                if (i + n <= data.Length && (FixedLengths.ContainsKey(data.Substring(i, n)) || VariableAIs.Contains(data.Substring(i, n)))) return data.Substring(i, n);
            if (i + 4 <= data.Length && data[i] == '3' && data[i + 1] >= '1' && data[i + 1] <= '6' && char.IsDigit(data[i + 2]) && char.IsDigit(data[i + 3])) return data.Substring(i, 4);
            return null;
        }

        private int IndexOfSeparator(string data, int from)
        {
            for (int j = from; j < data.Length; j++) if (data[j] == GS || data[j] == groupSeparator) return j;
            // Without a separator, the value runs to the end of the data.
            return data.Length;
        }

        private void ParseBracketed(string data)
        {
            // "(01)123(10)AB" gives "01" = "123" and "10" = "AB". The keys are not checked against
            // the identifier tables.
            foreach (var part in data.Split(new[] { '(' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int close = part.IndexOf(')');
                // A key shorter than two characters, or a part with no ")", stops parsing.
                if (close < 2) return;
                IsGS1 = true;
                RecognizedIdentificationKeys[part.Substring(0, close)] = part.Substring(close + 1);
            }
        }

        private void ParseOdette(string data)
        {
            // The first field holds the header and is skipped. Fields that match no identifier are
            // ignored.
            foreach (var field in data.Split('\u001d', '\u001e', groupSeparator).Skip(1))
            {
                // Longer identifiers are tried first, so a two-character one wins over a
                // one-character one.
                var id = OdetteIdentifiers.Keys.OrderByDescending(k => k.Length).FirstOrDefault(k => field.StartsWith(k));
                if (id == null) continue;
                IsGS1 = true;
                RecognizedIdentificationKeys[OdetteIdentifiers[id]] = field.Substring(id.Length);
            }
        }
    }
}
