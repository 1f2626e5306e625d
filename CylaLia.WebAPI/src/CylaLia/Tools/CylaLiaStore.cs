/*
 * Builds, on each call, the module list XML from the DLLs in a Modules folder beside the running
 * assembly.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using OpenNETCF.IoC;

namespace CylaLia.Tools
{
    /// <summary>The service's module list: every assembly in the Modules folder beside the service.</summary>
    public class CylaLiaStore : IModuleInfoStore
    {
        public string CatalogFilePath { get; set; } = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Modules");

        public string GetModuleListXml()
        {
            // A missing folder gives an empty Modules element instead of an error. Files are
            // sorted by full path, so the order is stable.
            var files = Directory.Exists(CatalogFilePath) ? Directory.GetFiles(CatalogFilePath, "*.dll").OrderBy(f => f) : Enumerable.Empty<string>();
            return new XElement("SolutionProfile", new XElement("Modules",
                files.Select(f => new XElement("ModuleInfo", new XAttribute("AssemblyFile", f))))).ToString();
        }
    }
}
