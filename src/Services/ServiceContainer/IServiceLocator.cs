/*
 * Disposable service locator: register creators by type, resolve services, and initialize them,
 * with an event, a flag and a blocking wait.
 */
using System;

namespace Fenvaza.Bruker.Services.ServiceContainer
{
    public interface IServiceLocator : IDisposable
    {
        void RegisterService<T>(Func<object> serviceCreator);
        bool IsServiceRegistered<T>();
        T GetService<T>();

        void InitializeServices();
        event EventHandler ServicesIntitialized;

        bool IsServicesInitialized { get; }
        void WaitForServiceInitialized();
    }
}
