/*
 * Lets Web API find controllers in plugin DLLs as well as in the assemblies it already knows. The
 * resolver starts from the list the default resolver reports and looks for a Plugins folder next
 * to the entry assembly's first module. If that folder exists, it first loads a file named exactly
 * CylaLia.WebAPI.dll and then every file ending in WMSExtension.dll, and adds each one to the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Http.Dispatcher;

namespace CylaLia.Host
{
    internal class CTAssemblyResolver : DefaultAssembliesResolver
    {
        public override ICollection<Assembly> GetAssemblies()
        {
            ICollection<Assembly> originalAssemblies = base.GetAssemblies();
            var returnedAssemblyList = new List<Assembly>(originalAssemblies);
            string assemblyLocation = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().GetModules()[0].FullyQualifiedName);
            // Without a Plugins folder only the original assemblies are returned.
            if (!System.IO.Directory.Exists(System.IO.Path.Combine(assemblyLocation, "Plugins")))
                return returnedAssemblyList;
            // The pattern has no wildcard, so only a file named exactly CylaLia.WebAPI.dll
            // matches, and it is added before any extension assembly.
            string[] files = System.IO.Directory.GetFiles(System.IO.Path.Combine(assemblyLocation, "Plugins"), "CylaLia.WebAPI.dll");

            // One try block covers both loops, so the first file that fails to load stops all
            // later loading, including every extension file. The error is logged, and the
            // assemblies added up to that point are still returned.
            try
            {
                foreach (string AssemblyLocation in files)
                {
                    Assembly assembly = Assembly.LoadFrom(AssemblyLocation);
                    returnedAssemblyList.Add(assembly);
                }
                
                files = System.IO.Directory.GetFiles(System.IO.Path.Combine(assemblyLocation, "Plugins"), "*WMSExtension.dll");
                foreach (string AssemblyLocation in files)
                {
                    Assembly assembly = Assembly.LoadFrom(AssemblyLocation);
                    returnedAssemblyList.Add(assembly);
                }
            }
            catch (Exception ex)
            {
                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger.Error("error loading plugins", ex);
            }

            return returnedAssemblyList;
        }
    }
}
