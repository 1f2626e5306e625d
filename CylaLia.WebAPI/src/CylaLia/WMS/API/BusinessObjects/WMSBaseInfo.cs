using System.Reflection;

namespace CylaLia.WMS.API.BusinessObjects
{
    /// What a WMS connection tells the ERP about the program opening it.
    public class WMSBaseInfo
    {
        public static WMSBaseInfo Manager { get; } = new WMSBaseInfo();

        public string ApplicationName { get; } = "CylaLia WMS";
        public string Version { get; } = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();
    }
}
