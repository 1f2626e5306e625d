using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using CylaLia.WebAPI.Model.UI.Workflows;

namespace CylaLia.Base.Tools.Workflows
{
    public partial class WorkflowTools
    {
        /// The folder of customised workflows: Workflows/Customization beside the service, one file per workflow (Uid.xml).
        public static string CustomizationFolder => Path.Combine(Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location), "Workflows", "Customization");

        /// The workflow's first step (null when it has none).
        public static Step GetWFStepDefinition(Workflow workflow) => workflow?.Steps?.FirstOrDefault();

        /// Replaces the workflow's steps by the customised steps of the same name, when the workflow has a customisation file.
        public void LoadCustomization(Workflow workflow)
        {
            var file = Path.Combine(CustomizationFolder, workflow.Uid + ".xml");
            if (string.IsNullOrEmpty(workflow.Uid) || !File.Exists(file)) return;
            Workflow custom;
            using (var reader = File.OpenRead(file)) custom = (Workflow)new XmlSerializer(typeof(Workflow)).Deserialize(reader);
            workflow.Steps = workflow.Steps.Select(s => custom.Steps.FirstOrDefault(c => string.Equals(c.Name, s.Name, StringComparison.InvariantCultureIgnoreCase)) ?? s).ToArray();
        }
    }
}
