/*
 * Applies a translator in place to workflow step XML and to form descriptions, changing only
 * attribute values and titles. Both public methods do nothing when the input or the translator is
 * null.
 */
using System.Linq;
using System.Xml;
using CylaLia.WebAPI.Model.UI.Workflows;

namespace CylaLia.Tools.Translations
{
    /// Translates the texts a workflow shows (attributes Caption, Text, Title and Description of its steps and their elements).
    public static class WorkflowTranslator
    {
        /// <summary>
        /// Attribute names match exactly, so a lowercase "caption" is left untranslated.
        /// </summary>
        private static readonly string[] TextAttributes = { "Caption", "Text", "Title", "Description" };

        public static void TranslateWorkflow(Workflow workflow, Translator translator)
        {
            if (workflow?.Steps == null || translator == null) return;
            foreach (var step in workflow.Steps)
            {
                // The step element's own attributes.
                foreach (var attribute in step.Attributes ?? new XmlAttribute[0]) Translate(attribute, translator);
                // The XPath visits every attribute of each content element and of all elements
                // nested inside it, so texts at any depth are reached.
                foreach (var element in step.Content ?? new XmlElement[0])
                    foreach (XmlAttribute attribute in element.SelectNodes("descendant-or-self::*/@*")) Translate(attribute, translator);
            }
        }

        /// Translates each form's title and its items' titles.
        public static void TranslateForms(CylaLia.WebAPI.Model.UI.ApplicationDescription.FormDescription[] forms, Translator translator)
        {
            if (forms == null || translator == null) return;
            foreach (var form in forms)
            {
                // A title with no translation keeps its text.
                form.Title = translator.Translate(form.Title);
                // Items without Specyfic are skipped.
                foreach (var item in form.Items ?? new CylaLia.WebAPI.Model.UI.AppDescription.Item[0])
                    if (item.Specyfic != null) item.Specyfic.Title = translator.Translate(item.Specyfic.Title);
            }
        }

        private static void Translate(XmlAttribute attribute, Translator translator)
        {
            if (TextAttributes.Contains(attribute.Name)) attribute.Value = translator.Translate(attribute.Value);
        }
    }
}
