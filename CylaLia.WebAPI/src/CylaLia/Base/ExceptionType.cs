namespace CylaLia.Base
{
    /// How an APIException is reported: WithoutException gives only its message and description, WithException the exception too.
    public enum ExceptionType
    {
        WithException,
        WithoutException
    }
}
