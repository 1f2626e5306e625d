/*
 * Builds the Unity container that Web API uses to resolve dependencies at startup. RegisterTypes
 * creates the container and lets RegisterTypeLocators add its types. It then registers the
 * connection and formatting-settings singletons and each authentication implementation, and
 * installs the container as the global resolver.
 */
using Microsoft.Practices.Unity;
using System.Web.Http;
using Unity.WebApi;
using CylaLia.WebAPI.Configuration;
using CylaLia.WebAPI.Model.Repository;
using CylaLia.Tools.Connection;
using CylaLia.WebAPI.Model.Security;
using CylaLia.WebAPI.Model.Repository.RepositoryPair;
using CylaLia.Tools.WMSConfiguration.Settings;
using CylaLia.Tools.WMSConfiguration.Settings.Repository;
using CylaLia.Tools.WMSConfiguration.GlobalSettings;
using CylaLia.Connection.Repository;
using CylaLia.Connection;
using CylaLia.Tools;

namespace CylaLia.WebAPI
{
    public static class UnityConfig
    {
        #region Unity Container

        private static IUnityContainer container;
        #endregion

        #region Register Types to Container

        /// <summary>
        /// Register type at Web API Startup. 
        /// </summary>
        public static void RegisterTypes()
        {
            container = new UnityContainer();

            var precision = RegisterTypeLocators.RegisterUnityTypes(container);

            // ContainerControlledLifetimeManager makes each of these mappings one instance per
            // container, shared by every resolution.
            container.RegisterType<IConnectionRepository, ServerModelConnectionRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<ICompanyConnectionRepository, ServerModelCompanyConnectionRepository>(new ContainerControlledLifetimeManager());

            container.RegisterType<IFormattingSapSettingsRepository, FormattingSapSettingsRepository>(new ContainerControlledLifetimeManager());
            // Registered under the type's name, so it is resolved as an IApplicationSetting by
            // that name.
            container.RegisterType<IApplicationSetting, FormattingSapSettings>(nameof(FormattingSapSettings), new ContainerControlledLifetimeManager());

            foreach (var item in AuthenticationLoader.GetAuthenticationImplementations())
            {
                // Each implementation is registered as its own concrete type with Unity's default
                // transient lifetime.
                container.RegisterType(item);
            }
            // With no lifetime manager, each resolution creates a new EndPointFactory.
            container.RegisterType<IEndPointFactory, EndPointFactory>();

            // Web API builds controllers and their dependencies from this container once it is set
            // as the resolver.
            GlobalConfiguration.Configuration.DependencyResolver = new UnityDependencyResolver(container);
        }


        #endregion
    }
}
