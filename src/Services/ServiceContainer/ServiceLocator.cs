/*
 * A lazy service registry. A type is registered with a factory, and the first GetService for that
 * type runs the factory and caches the instance so that later calls return the same object.
 * Factories and instances are kept in two dictionaries, each guarded by a lock on itself. Creation
 * is also serialised per type by locking the factory delegate and re-checking the cache inside
 * that lock. InitializeServices creates every registered service ahead of time under a mutex and
 * then announces completion. WaitForServiceInitialized polls for that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Fenvaza.Bruker.Services.ServiceContainer
{
    public class ServiceLocator : IServiceLocator
    {
        private readonly System.Threading.Mutex serviceInitializationMutex = new System.Threading.Mutex();
        private readonly Dictionary<Type, Func<object>> registeredServices = new Dictionary<Type, Func<object>>();
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public bool IsServicesInitialized { get; private set; }

        public void RegisterService<T>(Func<object> serviceCreator)
        {
            lock (registeredServices)
            {
                // Dictionary.Add throws ArgumentException if the same type is registered twice.
                // FenvazaServices.Register checks IsServiceRegistered first.
                registeredServices.Add(typeof(T), serviceCreator);
            }
        }

        public bool IsServiceRegistered<T>()
        {
            var serviceType = typeof(T);
            bool result;
            lock (registeredServices)
            {
                result = registeredServices.ContainsKey(serviceType);
            }

            return result;
        }

        public T GetService<T>()
        {
            var serviceType = typeof(T);

            bool isRegistered;
            lock (registeredServices)
            {
                isRegistered = registeredServices.ContainsKey(serviceType);
            }
            // An unregistered type throws KeyNotFoundException rather than returning null.
            if (!isRegistered)
            {
                throw new KeyNotFoundException(string.Format("No service registered for type {0}", serviceType));
            }

            bool hasCreatedService;
            lock (services)
            {
                hasCreatedService = services.ContainsKey(serviceType);
            }

            if (!hasCreatedService)
            {
                object service;
                Func<object> serviceCreator;
                lock (registeredServices)
                {
                    serviceCreator = registeredServices[serviceType];
                }

                // Another thread may have created the service between the first check and this
                // lock, so the cache is checked again before running the factory.
                lock (serviceCreator)
                {
                    lock (services)
                    {
                        hasCreatedService = services.ContainsKey(serviceType);
                    }

                    if (!hasCreatedService)
                    {
                        // The factory runs without the services lock held, so a factory that
                        // itself resolves a different type does not block on that lock.
                        service = serviceCreator();

                        lock (services)
                        {
                            services[serviceType] = service;
                        }
                    }
                }
            }

            lock (services)
            {
                // The cast throws InvalidCastException if the factory returned an object that is
                // not a T.
                return (T)services[serviceType];
            }
        }

        public void InitializeServices()
        {
            // The mutex is held for the whole loop, so WaitForServiceInitialized callers block
            // until creation finishes.
            serviceInitializationMutex.WaitOne();
            try
            {
            // registeredServices stays locked while factories run. RegisterService,
            // IsServiceRegistered and the registration check in GetService wait until the loop
            // ends.
            lock (registeredServices)
            {
                foreach (var registeredService in registeredServices)
                {
                    // This is the same per-factory lock that GetService takes, so the two paths
                    // never both create the same service.
                    lock (registeredService.Value)
                    {
                        bool hasCreatedService;
                        lock (services)
                        {
                            hasCreatedService = services.ContainsKey(registeredService.Key);
                        }

                        if (!hasCreatedService)
                        {
                            object service = registeredService.Value();

                            lock (services)
                            {
                                services[registeredService.Key] = service;
                            }
                        }
                    }
                }
            }

            OnServicesIntitialized();
            }
            finally
            {
                serviceInitializationMutex.ReleaseMutex();
            }
        }

        public event EventHandler ServicesIntitialized;

        private void OnServicesIntitialized()
        {
            // The flag is set only after every factory has run. If any factory throws, it stays
            // false.
            IsServicesInitialized = true;
            ServicesIntitialized?.Invoke(null, EventArgs.Empty);
        }

        public void WaitForServiceInitialized()
        {
            // Returns only after InitializeServices has completed. WaitOne blocks while
            // initialisation holds the mutex, which is then released at once, and the loop
            // re-checks every millisecond.
            while (!IsServicesInitialized)
            {
                serviceInitializationMutex.WaitOne();
                serviceInitializationMutex.ReleaseMutex();
                Thread.Sleep(1);
            }
        }

        public void Dispose()
        {
            serviceInitializationMutex?.Dispose();
            // Only instances that were actually created and implement IDisposable are disposed.
            // Neither dictionary is cleared.
            foreach (var service in services.Values.OfType<IDisposable>())
            {
                service.Dispose();
            }
        }
    }
}
