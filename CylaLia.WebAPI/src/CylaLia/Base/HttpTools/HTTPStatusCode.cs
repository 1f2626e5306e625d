namespace CylaLia.Base.HttpTools
{
    /// The HTTP status codes the API responses are given.
    public enum HTTPStatusCode
    {
        OK = 200,
        BadRequest = 400,
        InternalServerError = 500
    }
}
