using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.UI.Workflows;

namespace CylaLia.Base.WorkflowStepSettings.Tools.Transaction.AddExistingSU
{
    /// Links an "add existing SU" workflow started from another workflow to it: its bound object gets the parent's ID
    /// (ParentWorkflowID), the transaction it serves and, for a single item, SuListForSingleItem.
    public class AddExistingSUWorkflowEditor
    {
        private readonly Workflow workflow;
        private readonly string parentWorkflowID;
        private readonly TransactionWMS transaction;
        private readonly bool singleItem;

        public AddExistingSUWorkflowEditor(Workflow workflow, string parentWorkflowID, TransactionWMS transaction, bool singleItem)
        {
            this.workflow = workflow;
            this.parentWorkflowID = parentWorkflowID;
            this.transaction = transaction;
            this.singleItem = singleItem;
        }

        public void Edit()
        {
            var bound = workflow?.DataBinding?.Object;
            if (bound == null) return;
            bound["ParentWorkflowID"] = parentWorkflowID;
            bound["TransactionWMS"] = transaction.ToString();
            if (singleItem) bound["SuListForSingleItem"] = true;
        }
    }
}
