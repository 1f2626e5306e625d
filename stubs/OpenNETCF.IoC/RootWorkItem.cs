// Stand-in for OpenNETCF.IoC (not served): the root container with its services, named items and modules.
namespace OpenNETCF.IoC
{
    public static class RootWorkItem
    {
        public static ServiceCollection Services { get; } = new ServiceCollection();
        public static ManagedObjectCollection Items { get; } = new ManagedObjectCollection();
        public static ModuleCollection Modules { get; } = new ModuleCollection();

        public static void SetModuleInfoStore(IModuleInfoStore store)
        {
            Services.Remove<IModuleInfoStore>();
            Services.Add<IModuleInfoStore>(store);
        }
    }
}
