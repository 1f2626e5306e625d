using System.Globalization;

namespace CylaLia.ServiceManager.Localization
{
    /// <summary>The program's chosen culture and the registered dictionary for it.</summary>
    public class LanguageContext
    {
        /// <summary>
        /// This starts at the UI culture, but Dictionary stays null until Culture is assigned.
        /// </summary>
        private CultureInfo culture = CultureInfo.CurrentUICulture;

        public static LanguageContext Instance { get; } = new LanguageContext();

        public LanguageDictionary Dictionary { get; private set; }

        public CultureInfo Culture
        {
            get { return culture; }
            set
            {
                culture = value;
                // The result is null when no dictionary is registered under this culture's name.
                Dictionary = LanguageDictionary.GetDictionary(value);
            }
        }
    }
}
