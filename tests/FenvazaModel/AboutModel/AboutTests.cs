/*
 * Plugs into the IAboutTests base class by overriding CreateFenvaza to build a Fenvaza on mocked
 * connection, logging and performance-logging services. The constructor points FenvazaServices at
 * a lambda that reads the thread-static locator field. CreateFenvaza fills that field before
 * constructing Fenvaza, so the services are available from the moment Fenvaza is constructed.
 */
using Fenvaza.Bruker.Services.ConnectionService;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.PerformanceLoggingService;
using Fenvaza.Bruker.Services.ServiceContainer;
using Fenvaza.Interface;
using Fenvaza.Interface.About;
using NUnit.Framework;
using Rhino.Mocks;
using System;

namespace Fenvaza.Bruker.FenvazaModel.AboutModel
{
    [TestFixture]
    public class AboutTests : IAboutTests
    {
        // services mock
        [ThreadStatic]
        private static IServiceLocator serviceLocatorStub;

        public AboutTests() 
        {
            Services.FenvazaServices.SetLocationProvider(() => 
            {
                return serviceLocatorStub;
            });
        }

        protected override IFenvaza CreateFenvaza() 
        {
            // A new locator on each call, so every Fenvaza built here gets its own set of service
            // mocks.
            serviceLocatorStub = MockRepository.GenerateStub<IServiceLocator>();
            
            serviceLocatorStub.Stub(i => i.GetService<IConnectionService>()).Return(MockRepository.GenerateMock<IConnectionService>());
            serviceLocatorStub.Stub(i => i.GetService<ILoggingService>()).Return(MockRepository.GenerateMock<ILoggingService>());
            serviceLocatorStub.Stub(i => i.GetService<IPerformanceLoggingService>()).Return(MockRepository.GenerateMock<IPerformanceLoggingService>());
            return new Fenvaza(applicationLoggerStub);
        }
        
    }
}
