using CylaLia.Base.CustomConfig;
using CylaLia.WebAPI.Model.Settings;

namespace CylaLia.Base.Extensions
{
    public static class ActivityExtensions
    {
        /// Refuses when the company's settings hide the storage unit (licence plate) options, which the activity's licence plate steps need.
        public static void CheckLicensePlatesOn(this Activity activity)
        {
            var conn = ActivityContext.Current?.Connection ?? throw new ConnectionException(Localizers.L("ErrNotConnected"));
            if (CustomConfigurationManager.GetReader(conn).ReadBoolValue("HideSUOptions"))
                throw new BusinessLogicException($"{Localizers.L("ErrLicensePlatesOff")}: {activity}");
        }
    }
}
