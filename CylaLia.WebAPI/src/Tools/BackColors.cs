using CylaLia.Tools.CustomConfig;

namespace CylaLia.WebAPI.Tools
{
    /// Colours of list rows, as the custom configuration sets them.
    public static class BackColors
    {
        /// The colour set under key, else the one under fallbackKey ("" when neither is set).
        public static string ReadColor(ICustomConfigReaderDB config, string key, string fallbackKey)
        {
            string color = config.ReadValue(key);
            return string.IsNullOrEmpty(color) ? config.ReadValue(fallbackKey) ?? "" : color;
        }
    }
}
