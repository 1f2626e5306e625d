using System.Collections.Generic;

namespace CylaLia.WMS.Database.Services
{
    /// A company's custom configuration as exported: the options and the workflow step settings.
    public class CustomConfigSettings
    {
        public List<CustomConfigSetting> Settings { get; set; } = new List<CustomConfigSetting>();
        public List<CustomConfigSetting> WorkflowSettings { get; set; } = new List<CustomConfigSetting>();
    }
}
