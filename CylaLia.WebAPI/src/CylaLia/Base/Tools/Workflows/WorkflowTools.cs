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

        public static WorkflowTools Manager { get; } = new WorkflowTools();

        /// The controls of all steps with their action descriptions.
        private static System.Collections.Generic.IEnumerable<CylaLia.WebAPI.Model.UI.AppDescription.ActionDescription> Actions(Workflow workflow) =>
            workflow.Steps.SelectMany(s => s.Items ?? new CylaLia.WebAPI.Model.UI.AppDescription.Item[0]).SelectMany(i => i.Specyfic?.Actions ?? new CylaLia.WebAPI.Model.UI.AppDescription.ActionDescription[0]);

        /// The document series is chosen on the first screen (onFirstScreen) or at the end: the bound document says which (SeriesOnFirstScreen).
        public void SetSeriesDocumentSetting(CylaLia.Connection.WMSConnection conn, Workflow workflow, bool onFirstScreen) =>
            workflow.DataBinding.Object["SeriesOnFirstScreen"] = onFirstScreen;

        /// Scanning on the sales order list selects several orders: the scan actions stay on the list (Return "Local") instead of opening the order.
        public void ChangeSalesOrderScannerAction(Workflow workflow)
        {
            foreach (var a in Actions(workflow).Where(a => string.Equals(a.OnEvent, "Scan", StringComparison.InvariantCultureIgnoreCase)))
                a.Return = "Local";
        }

        /// Pick orders read from a lower-level warehouse are not kept as drafts: their draft actions save instead.
        public void ReplaceDraftAndSaveButtons(Workflow workflow)
        {
            foreach (var a in Actions(workflow).Where(a => a.Url != null && a.Url.IndexOf("draft", StringComparison.InvariantCultureIgnoreCase) >= 0))
                a.Url = System.Text.RegularExpressions.Regex.Replace(a.Url, "draft", "save", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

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
