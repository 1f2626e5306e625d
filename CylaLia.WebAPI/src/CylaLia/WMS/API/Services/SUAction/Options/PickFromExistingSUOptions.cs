/*
 * Makes a push record its actions as PickFromExistingSU.
 */
namespace CylaLia.WMS.API.Services.SUAction.Options
{
    public class PickFromExistingSUOptions : SUActionOptions
    {
    }
}
