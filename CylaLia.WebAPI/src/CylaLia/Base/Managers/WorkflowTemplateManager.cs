using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.WebAPI.Model.UI.AppDescription;
using CylaLia.WebAPI.Model.UI.ApplicationDescription;
using CylaLia.WebAPI.Model.UI.Workflows;

namespace CylaLia.Base.Managers
{
    /// Workflow templates: one folder each under Workflows/Templates (its Start.xml and its containers); a user's template is the custom configuration value "TemplateWorkflowUser-{user}".
    public class WorkflowTemplateManager
    {
        public static WorkflowTemplateManager Manager { get; } = new WorkflowTemplateManager();

        public string TemplatesFolder => Path.Combine(FileTools.GetWorkflowFolder(), "Templates");

        public string GetTemplateFolder(string templateName) => Path.Combine(TemplatesFolder, templateName ?? "");

        public List<string> GetTemplateList(WMSConnection conn) =>
            Directory.Exists(TemplatesFolder) ? Directory.GetDirectories(TemplatesFolder).Select(Path.GetFileName).OrderBy(n => n).ToList() : new List<string>();

        public string GetTemplateNameForUser(WMSConnection conn) => CustomConfig.CustomConfigurationManager.GetReader(conn).ReadValue("TemplateWorkflowUser-" + conn.UserName);

        public bool TemplateExist(WMSConnection conn, string templateName) => !string.IsNullOrEmpty(templateName) && Directory.Exists(GetTemplateFolder(templateName));

        /// The template's start screen, null when it has none.
        public CT_Application GetStartTemplate(WMSConnection conn, string templateName) => Read<CT_Application>(Path.Combine(GetTemplateFolder(templateName), "Start.xml"));

        /// A container workflow of the template ({containerName}.xml), null when it has none.
        public Workflow GetContainer(WMSConnection conn, string templateName, string containerName) => Read<Workflow>(Path.Combine(GetTemplateFolder(templateName), containerName + ".xml"));

        /// Spreads the menu buttons over the height they had together with the removed PDC button.
        public void ResizeStandartButtonWhenPDCSwithOff(Item[] items)
        {
            var buttons = items.OrderBy(i => i.Top).ToList();
            if (buttons.Count < 2) return;
            int top = buttons[0].Top, slot = (buttons[buttons.Count - 1].Top - top) / (buttons.Count - 1), newSlot = slot * (buttons.Count + 1) / buttons.Count;
            for (int i = 0; i < buttons.Count; i++)
            {
                buttons[i].Top = top + i * newSlot;
                buttons[i].Height += newSlot - slot;
            }
        }

        private static T Read<T>(string path) where T : class
        {
            if (!File.Exists(path)) return null;
            using (var reader = File.OpenRead(path)) return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }
}
