namespace CylaLia.Base
{
    /// Object types of the ERP's web services that lines are typed with (only the member in use).
    public enum SBOWebServiceType
    {
        wUDO_OSO_BusinessOne
    }
}
