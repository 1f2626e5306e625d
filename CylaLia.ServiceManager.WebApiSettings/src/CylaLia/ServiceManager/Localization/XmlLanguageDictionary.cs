using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace CylaLia.ServiceManager.Localization
{
    /// <summary>Reads Languages\{cultureName}.xml beside the program: &lt;Value Id="key"&gt;text&lt;/Value&gt; elements; an absent file gives no translations.</summary>
    public class XmlLanguageDictionary : LanguageDictionary
    {
        private readonly string path;
        private Dictionary<string, string> values;

        /// <summary>
        /// With loadNow false, the file is read on the first Translate call.
        /// </summary>
        public XmlLanguageDictionary(string cultureName, bool loadNow)
        {
            path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages", cultureName + ".xml");
            if (loadNow)
                Load();
        }

        private void Load()
        {
            // Ids compare case-insensitively, and a repeated Id keeps the last value read.
            values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // An absent file leaves the table empty, so every key translates to itself.
            if (!File.Exists(path))
                return;
            foreach (var element in XDocument.Load(path).Descendants("Value"))
                values[(string)element.Attribute("Id")] = element.Value;
        }

        public override string Translate(string key)
        {
            if (values == null)
                Load();
            // Unknown keys are returned unchanged, so untranslated text shows its key.
            return values.TryGetValue(key, out var text) ? text : key;
        }
    }
}
