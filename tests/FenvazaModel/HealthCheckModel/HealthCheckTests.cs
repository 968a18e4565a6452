/*
 * NUnit fixture that runs its inherited health-check tests against a Fenvaza built on stubbed
 * services. Service lookups go to a thread-static locator stub. Each CreateFenvaza call replaces
 * that stub, which serves mocks only for the connection, logging and performance logging services.
 * TearDown disposes the service container after the base teardown.
 */
using System;
using Fenvaza.Bruker.Services;
using Fenvaza.Bruker.Services.ConnectionService;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.PerformanceLoggingService;
using Fenvaza.Bruker.Services.ServiceContainer;
using Fenvaza.Interface;
using NUnit.Framework;
using Rhino.Mocks;

namespace Fenvaza.Bruker.FenvazaModel.HealthCheckModel
{
    [TestFixture]
    public class HealthCheckTests : Interface.HealthCheck.IHealthCheckTests
    {
        [ThreadStatic]
        private static IServiceLocator serviceLocatorStub;
        
        private IConnectionService connectionServiceStub;

        public HealthCheckTests()
        {
            WindsorSetup();
        }
        
        private void WindsorSetup()
        {
            // The provider reads the thread-static field at each lookup, so it sees the stub from
            // this thread's latest CreateFenvaza.
            FenvazaServices.SetLocationProvider(() => serviceLocatorStub);
        }

        protected override IFenvaza CreateFenvaza()
        {
            serviceLocatorStub = MockRepository.GenerateStub<IServiceLocator>();
            connectionServiceStub = MockRepository.GenerateMock<IConnectionService>();
            serviceLocatorStub
                .Stub(i => i.GetService<IConnectionService>())
                .Return(connectionServiceStub);
            // Gives the connection mock a fixed status message.
            connectionServiceStub
                .Stub(x => x.ConnectionStatusMessage)
                .Return("status message");
            serviceLocatorStub
                .Stub(i => i.GetService<ILoggingService>())
                .Return(MockRepository.GenerateMock<ILoggingService>());
            serviceLocatorStub
                .Stub(i => i.GetService<IPerformanceLoggingService>())
                .Return(MockRepository.GenerateMock<IPerformanceLoggingService>());
            
            return new Fenvaza(applicationLoggerStub);
        }
        
        [TearDown]
        public void TearDown()
        {
            base.TearDown();
            // Releases the services after the base cleanup.
            FenvazaServices.Dispose();
        }
    }
}
