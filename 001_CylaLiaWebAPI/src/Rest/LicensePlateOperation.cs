namespace CylaLia.WebAPI.Rest
{
    /// Licence-plate look-ups of a pick list.
    public enum LicensePlateOperation
    {
        CreateIdentifierCount
    }
}
