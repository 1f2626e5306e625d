using System.Collections.Generic;
using System.Globalization;

namespace CylaLia.ServiceManager.Localization
{
    /// <summary>Translations of one culture; dictionaries are registered per culture and chosen by LanguageContext.</summary>
    public abstract class LanguageDictionary
    {
        private static readonly Dictionary<string, LanguageDictionary> registeredDictionaries = new Dictionary<string, LanguageDictionary>();

        public static void RegisterDictionary(CultureInfo culture, LanguageDictionary dictionary)
        {
            // Entries are keyed by culture name, so registering the same name again replaces the
            // earlier dictionary.
            registeredDictionaries[culture.Name] = dictionary;
        }

        public static LanguageDictionary GetDictionary(CultureInfo culture)
        {
            // Only an exact name match counts: "de-DE" does not fall back to "de". An unregistered
            // culture gives null.
            return registeredDictionaries.TryGetValue(culture.Name, out var dictionary) ? dictionary : null;
        }

        public abstract string Translate(string key);
    }
}
