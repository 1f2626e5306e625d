using CylaLia.Connection;
using CylaLia.WMS.API.Services.SUAction.Options;

namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// Pushes an activity (a picked-quantity change) to its document and records the storage-unit actions it makes.
    public interface IActivityPushService<T>
    {
        ActivityResult<PickAndPackActivity> Push(T activity, WMSConnection conn, SUActionOptions options);
    }
}
