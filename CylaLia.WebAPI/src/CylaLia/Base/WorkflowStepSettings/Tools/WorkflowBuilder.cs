using System;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Extensions;
using CylaLia.WebAPI.Model.UI.Workflows;

namespace CylaLia.Base.WorkflowStepSettings.Tools
{
    /// Adjusts a transaction's item screen to its workflow step settings: each setting's option goes on the bound object under the
    /// setting's name (on/off settings as true/false), where the screen's steps read it.
    public class WorkflowBuilder
    {
        private readonly Workflow workflow;
        private readonly TransactionWMS transaction;
        private readonly WMSConnection conn;

        /// step: the screen's step the call is for (the settings apply to the whole screen).
        public WorkflowBuilder(Workflow workflow, TransactionWMS transaction, WMSConnection conn, int step = 0)
        {
            this.workflow = workflow;
            this.transaction = transaction;
            this.conn = conn;
        }

        public void Execute()
        {
            var bound = workflow?.DataBinding?.Object;
            if (bound == null) return;
            var config = conn.Config();
            foreach (var setting in WorkflowStepSettings.Manager.GetListSettings(transaction))
            {
                var stored = config.ReadValue(WorkflowStepSettings.Manager.GetKey(transaction, setting.Key));
                object option = int.TryParse(stored, out int number) && Enum.IsDefined(setting.Value, number) ? Enum.ToObject(setting.Value, number) : Enum.ToObject(setting.Value, 0);
                bound[setting.Key] = setting.Value == typeof(SwitchEnum) ? (object)((SwitchEnum)option == SwitchEnum.On) : option.ToString();
            }
        }
    }
}
