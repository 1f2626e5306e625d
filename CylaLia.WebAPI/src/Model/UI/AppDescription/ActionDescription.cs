namespace CylaLia.WebAPI.Model.UI.AppDescription
{
    /// What a control does on an event: a local step or a remote call (Url with its parameters) and where the answer goes.
    public class ActionDescription
    {
        public string Name { get; set; }
        public string OnEvent { get; set; }
        public string Type { get; set; }
        public string Return { get; set; }
        public string Url { get; set; }
        public ActionParameter[] Parameters { get; set; } = new ActionParameter[0];
    }
}
