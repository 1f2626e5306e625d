using CylaLia.Tools.Translations;

namespace CylaLia.WebAPI.Model
{
    /// Translated texts by key, in the given language (null: the default one).
    public class Translation
    {
        public static Translation Instance { get; } = new Translation();

        public string GetTranslation(string key, string language) => TranslatorFactory.GetTranslator(language).Translate(key);
    }
}
