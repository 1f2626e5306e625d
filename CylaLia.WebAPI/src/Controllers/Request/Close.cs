namespace CylaLia.WebAPI.Controllers.Request
{
    /// The body of api Close (its members in CloseRequest: a class cannot hold a member of its own name).
    public class Close : CloseRequest
    {
    }
}
