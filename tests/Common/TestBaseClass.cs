/*
 * Shared NUnit base class that gives each test a fresh locator stub, which answers ILoggingService
 * and IPerformanceLoggingService with stubs the test can inspect. The constructor points
 * FenvazaServices at a lambda that reads the static field on every call, so code under test
 * receives whatever SetUp last stored there. TearDown clears all three fields.
 */
using Fenvaza.Bruker.Services;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.PerformanceLoggingService;
using Fenvaza.Bruker.Services.ServiceContainer;
using NUnit.Framework;
using Rhino.Mocks;

namespace Fenvaza.Bruker.Common
{
    public abstract class TestBaseClass
    {
        // services mock
        protected static IServiceLocator serviceLocatorStub;
        protected ILoggingService loggingService;
        protected IPerformanceLoggingService performanceLoggingService;
        
        protected TestBaseClass()
        {
            FenvazaServices.SetLocationProvider(() =>
            {
                return serviceLocatorStub;
            });
        }
        
        [SetUp]
        public virtual void SetUp()
        {
            
            // Recreated before every test so stubbed returns from one test do not carry into the
            // next.
            serviceLocatorStub = MockRepository.GenerateStub<IServiceLocator>();
            
            loggingService = MockRepository.GenerateStub<ILoggingService>();
            serviceLocatorStub.Stub(s => s.GetService<ILoggingService>()).Return(loggingService);
            
            performanceLoggingService = MockRepository.GenerateStub<IPerformanceLoggingService>();
            serviceLocatorStub.Stub(s => s.GetService<IPerformanceLoggingService>()).Return(performanceLoggingService);
        }
        
        [TearDown]
        public virtual void TearDown()
        {
            
            serviceLocatorStub = null;
            loggingService = null;
            performanceLoggingService = null;
        }
    }
}
