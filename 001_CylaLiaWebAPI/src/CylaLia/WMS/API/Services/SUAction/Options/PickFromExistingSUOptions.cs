namespace CylaLia.WMS.API.Services.SUAction.Options
{
    /// Options of a push that picks the content of an existing storage unit.
    public class PickFromExistingSUOptions : SUActionOptions
    {
    }
}
