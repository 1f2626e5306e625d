namespace CylaLia.WebAPI.Model.Enums
{
    /// How the terminal goes on after an ActionResponse.
    public enum ActionStatus { Ok, Done, action }
}
