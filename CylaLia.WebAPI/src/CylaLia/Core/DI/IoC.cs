using OpenNETCF.IoC;

namespace CylaLia.Core.DI
{
    /// The service container: resolves the services registered at start (Bootstrapper) in the root work item.
    public class IoC
    {
        public static IoC Instance { get; } = new IoC();

        public T Resolve<T>() => RootWorkItem.Services.Get<T>();
    }
}
