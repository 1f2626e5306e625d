using System.Threading;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.Settings;

namespace CylaLia.Base
{
    /// The store API request's context: the caller's connection, the activity it works in and the terminal's licence information
    /// (set by ConnectWithContext, for the request's flow).
    public class ActivityContext
    {
        private static readonly AsyncLocal<ActivityContext> current = new AsyncLocal<ActivityContext>();

        public ActivityContext(WMSConnection connection, Activity activity, string licenseInfo)
        {
            Connection = connection;
            Activity = activity;
            LicenseInfo = licenseInfo;
        }

        public static ActivityContext Current { get => current.Value; set => current.Value = value; }

        public WMSConnection Connection { get; }
        public Activity Activity { get; }
        public string LicenseInfo { get; }
    }
}
