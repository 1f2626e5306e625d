namespace CylaLia.WebAPI.Model.UI.Workflows
{
    /// <summary>Workflow groups, passed where the workflow folder is looked up (its first size argument).</summary>
    public static class WorkflowTypes
    {
        public const int Delivery = 15;
    }
}
