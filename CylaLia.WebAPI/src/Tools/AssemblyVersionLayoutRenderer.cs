/*
 * Provides an NLog layout renderer, registered as "asmver", that writes the name and file version
 * of an assembly chosen by Name. "WMS" selects the entry assembly and "PF" selects a loaded
 * assembly named CylaLia.ProcessForce.API. Each string is built once on the first successful
 * lookup and kept in a field for later log events.
 */
using System.Diagnostics;
using System.Linq;
using System;
using System.Reflection;
using System.Text;
using NLog;
using NLog.Config;
using NLog.LayoutRenderers;

namespace CylaLia.WebAPI.Tools
{
    [LayoutRenderer("asmver")]
    [ThreadAgnostic]
    class AssemblyVersionLayoutRenderer : LayoutRenderer
    {
        private string _WMSVersion;
        private string _PFVersion;

        /// <summary>
        /// Name assembly: WMS / PF
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Returns the formatted version of the assembly selected by <see cref="Name" />.
        /// </summary>
        private string GetAssemblyVersion()
        {
            // The match is case-sensitive; any other value, null included, renders as an empty
            // string.
            switch (Name)
            {
                case "WMS":
                    return GetWMSVersion();
                case "PF":
                    return GetPFVersion();
                default:
                    return String.Empty;
            }
        }

        private string GetPFVersion()
        {
            // The cache is filled only when the assembly is found, so a failed search is repeated
            // on the next event and appends nothing.
            if (string.IsNullOrEmpty(_PFVersion))
            {
                // The name match ignores case, and the first matching loaded assembly wins.
                var pfAssemblyName = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => string.Equals(a.GetName().Name, "CylaLia.ProcessForce.API", StringComparison.InvariantCultureIgnoreCase))
                    .Select(a => a).FirstOrDefault();
                if(pfAssemblyName != null)
                    _PFVersion = GetFormattedVersionString(pfAssemblyName);
            }
            return _PFVersion;
        }

        private string GetWMSVersion()
        {
            if (string.IsNullOrEmpty(_WMSVersion))
            {
                // entry assembly
                var entry = Assembly.GetEntryAssembly();
                // GetEntryAssembly can return null, and then nothing is cached.
                if (entry != null)
                    _WMSVersion = GetFormattedVersionString(entry);
            }
            return _WMSVersion;
        }

        private string GetFormattedVersionString(Assembly entry)
        {

            var version =
                FileVersionInfo.GetVersionInfo(entry.Location);

            return string.Format("{0} v{1}", entry.GetName().Name, version.FileVersion);
        }


        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            builder.Append(GetAssemblyVersion());
        }
    }
}
