/*
 * Registers CylaLiaGenerator as the IGenerator service in the root work item; the load hooks do
 * nothing.
 */
using CylaLia.Base;
using OpenNETCF.IoC;

namespace PrilaVex
{
    [IoCModuleEntry(typeof(ModuleEntry))]
    public class ModuleEntry : IModule
    {
        public void AddServices()
        {
            RootWorkItem.Services.AddNew<CylaLiaGenerator, IGenerator>();
        }

        public void Load()
        {
        }

        public void OnContainerLoadComplete()
        {
        }
    }
}
