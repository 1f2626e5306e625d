namespace CylaLia.Base.WorkflowStepSettings
{
    /// The step of a workflow a call is for, as the workflow calls pass it (an int): the current step, the next one, a new workflow.
    public static class WorkflowStep
    {
        public const int Current = 0;
        public const int Next = 1;
        public const int New = 2;
    }
}
