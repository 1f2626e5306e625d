using System.Collections.Concurrent;

namespace CylaLia.Barcode.Decoder
{
    public static class BarcodeFactory
    {
        /// Decoder options from the custom configuration, shared by every decoder.
        public static ConcurrentDictionary<string, object> Settings { get; } = new ConcurrentDictionary<string, object>();

        /// A decoder of the configured type; prefix and suffix are the characters the terminal adds around a scan, groupSeparator ends variable-length fields.
        public static BarcodeDecoder CreateDecoder(int decoderType, string prefix, string suffix, string groupSeparator) =>
            new BarcodeDecoder((DecoderType)decoderType, prefix, suffix, groupSeparator);

        internal static T Setting<T>(string name) => Settings.TryGetValue(name, out var v) && v is T t ? t : default(T);
    }
}
