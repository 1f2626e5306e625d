using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions;
using CylaLia.Core2.DI.Setup.UDO.Model;
using CylaLia.Tools.Documents;
using CylaLia.Tools.UDF;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.UI.AppDescription;
using CylaLia.WebAPI.Model.UI.Workflows;

namespace CylaLia.Base.WorkflowStepSettings.Tools.Transaction.SUHeader
{
    /// Adds to the SU header workflow's first step a label and an edit for each user field the UDF manager shows on the main
    /// screen (model.SelectedColumnsShowInMain), bound to the SU's header value "UDFLine_{field}" (SUMainUdfManager maps it to the field).
    public class SUHeaderWorkflowEditor
    {
        private readonly Workflow workflow;
        private readonly TransactionWMS transaction;
        private readonly BusinessItem su;
        private readonly UDFManagerModel model;
        private readonly List<ICustomField> udfs;

        public SUHeaderWorkflowEditor(Workflow workflow, TransactionWMS transaction, BusinessItem su, UDFManagerModel model, List<ICustomField> udfs)
        {
            this.workflow = workflow;
            this.transaction = transaction;
            this.su = su;
            this.model = model;
            this.udfs = udfs;
        }

        /// The controls go below the step's own ones; the SU's header gets each field's current value where it has none yet.
        public void PreparingUDFField()
        {
            var step = workflow?.Steps?.FirstOrDefault();
            if (step == null || model?.SelectedColumnsShowInMain == null) return;
            var items = new List<Item>(step.Items ?? new Item[0]);
            int top = items.Count == 0 ? 55 : items.Max(i => i.Top + i.Height) + 8;
            foreach (var field in model.SelectedColumnsShowInMain)
            {
                var name = "UDFLine_" + field;
                var udf = udfs?.FirstOrDefault(u => u.GetName().EqualsICIC(field));
                items.Add(new Item { Uid = "lbl" + name, Type = 15, Enabled = 1, Left = 5, Top = top, Width = 100, Height = 20, FontSize = 8,
                    BackgroundColor = "255;255;255;", Specyfic = new Specific { Title = udf?.GetDescription() ?? field } });
                items.Add(new Item { Uid = "e" + name, Type = (int)ControlType.ttEdit, Enabled = 1, Left = 110, Top = top, Width = 120, Height = 20, FontSize = 9,
                    BackgroundColor = "255;255;255;", Specyfic = new Specific { Title = "", Databind = new DatabindDescription { BindField = name, Type = "local", DatasourceId = "Header" } } });
                if (su != null && !su.Header.Exists(p => p.Name.EqualsICIC(name)))
                    su[name] = su.UserFields.FirstOrDefault(p => p.Name.EqualsICIC(field))?.Value ?? "";
                top += 28;
            }
            step.Items = items.ToArray();
        }
    }
}
