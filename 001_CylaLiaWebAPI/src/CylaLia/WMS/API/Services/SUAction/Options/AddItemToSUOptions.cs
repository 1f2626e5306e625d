namespace CylaLia.WMS.API.Services.SUAction.Options
{
    /// Options of a push that puts picked items into a (new) storage unit.
    public class AddItemToSUOptions : SUActionOptions
    {
    }
}
