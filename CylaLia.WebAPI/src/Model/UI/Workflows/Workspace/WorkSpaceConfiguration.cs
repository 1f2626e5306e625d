namespace CylaLia.WebAPI.Model.UI.Workflows.Workspace
{
    /// The logged user's workspace: the warehouses its transactions move stock from and to.
    public class WorkSpaceConfiguration
    {
        public string FromWarehouse { get; set; } = "";
        public string ToWarehouse { get; set; } = "";
    }
}
