// Stand-in for OpenNETCF.IoC (not served): module contracts and the loader that reads the module list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace OpenNETCF.IoC
{
    public interface IModule
    {
        void Load();
        void AddServices();
        void OnContainerLoadComplete();
    }

    public interface IModuleInfoStore
    {
        string GetModuleListXml();
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class IoCModuleEntryAttribute : Attribute
    {
        public IoCModuleEntryAttribute(Type entryType) { EntryType = entryType; }
        public Type EntryType { get; }
    }

    public class ModuleCollection
    {
        private readonly List<IModule> loaded = new List<IModule>();
        public IEnumerable<IModule> Loaded => loaded;

        /// Loads each assembly named by a ModuleInfo element of the store's list, then starts its entry type.
        public void LoadModules()
        {
            var store = RootWorkItem.Services.Get<IModuleInfoStore>();
            var xml = store?.GetModuleListXml();
            if (string.IsNullOrEmpty(xml)) return;
            var started = new List<IModule>();
            foreach (var info in XDocument.Parse(xml).Descendants("ModuleInfo"))
            {
                var file = (string)info.Attribute("AssemblyFile");
                try
                {
                    var path = Path.IsPathRooted(file) ? file : Path.Combine(Path.GetDirectoryName(typeof(RootWorkItem).Assembly.Location), file);
                    var asm = File.Exists(path) ? Assembly.LoadFrom(path) : Assembly.Load(file);
                    var entry = asm.GetCustomAttribute<IoCModuleEntryAttribute>()?.EntryType
                        ?? asm.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(IModule).IsAssignableFrom(t));
                    if (entry == null) continue;
                    var module = (IModule)Activator.CreateInstance(entry);
                    module.Load();
                    module.AddServices();
                    started.Add(module);
                    Console.WriteLine("Module loaded: " + asm.GetName().Name);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Module " + file + " not loaded: " + ex.Message);
                }
            }
            foreach (var module in started) module.OnContainerLoadComplete();
            loaded.AddRange(started);
        }
    }
}
