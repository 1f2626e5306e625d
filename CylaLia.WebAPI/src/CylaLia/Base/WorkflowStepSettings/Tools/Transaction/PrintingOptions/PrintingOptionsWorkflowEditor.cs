using System.Collections.Generic;
using System.Linq;
using CylaLia.WebAPI.Model.UI.AppDescription;
using CylaLia.WebAPI.Model.UI.Workflows;

namespace CylaLia.Base.WorkflowStepSettings.Tools.Transaction.PrintingOptions
{
    /// Points the printing options workflow's print action (a remote action of its steps without a Url of its own) at the
    /// printing route of the caller (url), with the values it sends (parameters).
    public class PrintingOptionsWorkflowEditor
    {
        private readonly Workflow workflow;
        private readonly string url;
        private readonly List<ActionParameter> parameters;

        public PrintingOptionsWorkflowEditor(Workflow workflow, string url, List<ActionParameter> parameters)
        {
            this.workflow = workflow;
            this.url = url;
            this.parameters = parameters;
        }

        public void Edit()
        {
            var actions = (workflow?.Steps ?? new Step[0]).SelectMany(s => s.Items ?? new Item[0]).SelectMany(i => i.Specyfic?.Actions ?? new ActionDescription[0]);
            foreach (var action in actions.Where(a => string.IsNullOrEmpty(a.Url) && a.Type == "remote"))
            {
                action.Url = url;
                action.Parameters = parameters.ToArray();
            }
        }
    }
}
