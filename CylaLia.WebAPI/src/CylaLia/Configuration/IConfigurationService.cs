namespace CylaLia.Configuration
{
    /// The WMS configuration service of the served company, as the web API process manager's services give it to a new unit.
    public interface IConfigurationService
    {
    }
}
