using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace CylaLia.Tools.Translations
{
    /// Translates the server's texts into one language from Translations/{language name}.translations beside the service (lines "text=translation"); texts without a translation stay as they are.
    public class Translator
    {
        private readonly Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        public static Translator Manager => TranslatorFactory.GetTranslator(null);

        public Translator(string language)
        {
            CurrentLanguage = string.IsNullOrEmpty(language) ? "en" : language;
            // The files are named as the settings program lists them: the ERP language without "ln_" (ln_English: English.translations); English when none is set.
            var name = string.IsNullOrEmpty(language) ? "English" : language.StartsWith("ln_") ? language.Substring(3) : language;
            var file = Path.Combine(Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location), "Translations", name + ".translations");
            if (!File.Exists(file)) return;
            foreach (var line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) texts[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
        }

        public string CurrentLanguage { get; }

        public string Translate(string text) => text != null && texts.TryGetValue(text, out var t) ? t : text;

        public string GetTranslation(string text) => Translate(text);

        /// Translates in place the item's header texts that have a translation.
        public void TranslateFields(ref CylaLia.WebAPI.Model.BusinessItem.BusinessItem item)
        {
            if (item == null) return;
            foreach (var p in item.Header)
                if (p.Value is string text && texts.ContainsKey(text))
                    p.Value = Translate(text);
        }

        /// The same for every item of the placeholder.
        public void TranslateFields(ref CylaLia.WebAPI.Model.Placeholders.BusinessItemPlaceholder items)
        {
            for (int i = 0; i < (items?.BusinessItems?.Count ?? 0); i++)
            {
                var item = items.BusinessItems[i];
                TranslateFields(ref item);
            }
        }
    }
}
