using CylaLia.Connection;

namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// Checks an activity before it is pushed; returns the error text, or null when it may go on.
    public interface IActivityValidator<T>
    {
        string Validate(T activity, WMSConnection conn);
    }
}
