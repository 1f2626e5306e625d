namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// Whether an object read from the database was found.
    public enum ExistsEnum
    {
        NOT_EXISTS = 0,
        EXISTS = 1
    }
}
