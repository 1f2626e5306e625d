namespace CylaLia.WebAPI.Model.Enums
{
    /// What an ActionResponse carries.
    public enum ContentType { None, Response, ciBusinessItem, Pfx }
}
