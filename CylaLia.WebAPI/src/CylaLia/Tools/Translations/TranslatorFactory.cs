/*
 * Caches translators by language name; null shares the "" entry.
 */
using System.Collections.Concurrent;

namespace CylaLia.Tools.Translations
{
    /// One translator per language, loaded once.
    public static class TranslatorFactory
    {
        private static readonly ConcurrentDictionary<string, Translator> translators = new ConcurrentDictionary<string, Translator>();

        /// <summary>
        /// GetOrAdd stores a single translator per key.
        /// </summary>
        public static Translator GetTranslator(string language) => translators.GetOrAdd(language ?? "", l => new Translator(l));
    }
}
