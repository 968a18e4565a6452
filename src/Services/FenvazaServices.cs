using Fenvaza.Bruker.Services.ServiceContainer;
using System;

namespace Fenvaza.Bruker.Services
{
    /// <summary>
    /// Static access point for services. Every call goes through the current location provider.
    /// </summary>
    public static class FenvazaServices
    {
        private static IServiceLocator serviceContainer = new ServiceLocator();
        /// <summary>
        /// Current calls this provider on every access, so SetLocationProvider redirects all later
        /// Get and Register calls. By default it returns the built-in container.
        /// </summary>
        private static Func<IServiceLocator> locationProvider = () => serviceContainer;
        public static IServiceLocator Current { get => locationProvider(); }

        /// <summary>
        /// Convenience Method to Retrieve Service
        /// </summary>
        /// <typeparam name="T">The Type to Get</typeparam>
        /// <returns>The Service</returns>
        public static T Get<T>() where T : class => Current.GetService<T>();

        /// <summary>
        /// Convenience Method to Register Service
        /// </summary>
        /// <typeparam name="T">The Type to register</typeparam>
        /// <param name="serviceCreator">The Function to Create the Service</param>
        public static void Register<T>(Func<object> serviceCreator)
        {
            // The first registration wins. Registering a type again is silently ignored and does
            // not replace the existing creator.
            if (!Current.IsServiceRegistered<T>())
            {
                Current.RegisterService<T>(serviceCreator);
            }
        }

        /// <summary>
        /// Sets the location provider
        /// </summary>
        /// <param name="locationProvider">The function to provide the service locator</param>
        public static void SetLocationProvider(Func<IServiceLocator> locationProvider)
        {
            FenvazaServices.locationProvider = locationProvider;
        }

        /// <summary>
        /// Disposes current services
        /// </summary>
        public static void Dispose()
        {
            // Only the built-in container is disposed and replaced. A provider set through
            // SetLocationProvider keeps returning its own locator.
            serviceContainer.Dispose();
            serviceContainer = new ServiceLocator();
        }
    }
}
