using System.Collections.Generic;
using System.IO;
using System.Linq;
using CylaLia.Base.CustomConfig;
using CylaLia.Connection;
using CylaLia.Tools;

namespace CylaLia.Base.Managers
{
    /// Workflow templates: folders under Workflows/Templates; the template of each ERP user is kept in the custom
    /// configuration under "TemplateWorkflowUser-{user}".
    public class WorkflowTemplateManager
    {
        public static WorkflowTemplateManager Manager { get; } = new WorkflowTemplateManager();

        public string TemplatesFolder => Path.Combine(FileTools.GetWorkflowFolder(), "Templates");

        public string GetTemplateNameForUser(WMSConnection conn) =>
            CustomConfigurationManager.GetReader(conn).ReadValue("TemplateWorkflowUser-" + conn.UserName) ?? "";

        public List<string> GetTemplateList(WMSConnection conn) =>
            Directory.Exists(TemplatesFolder) ? Directory.GetDirectories(TemplatesFolder).Select(Path.GetFileName).OrderBy(n => n).ToList() : new List<string>();

        public string GetTemplateFolder(string templateName) => Path.Combine(TemplatesFolder, templateName ?? "");

        public bool TemplateExist(WMSConnection conn, string templateName) => !string.IsNullOrEmpty(templateName) && Directory.Exists(GetTemplateFolder(templateName));
    }
}
