/*
 * Holds one configuration row: its key, display name and stored value.
 */
namespace CylaLia.WMS.Database.Services
{
    /// One custom-configuration row (@CT_WMS_OCCT).
    public class CustomConfigSetting
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
