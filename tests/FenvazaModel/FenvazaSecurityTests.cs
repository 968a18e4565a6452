using Fenvaza.Bruker.Services;
using Fenvaza.Bruker.Services.ConnectionService;
using Fenvaza.Bruker.Services.DatasetService;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.ServiceContainer;
using Fenvaza.Bruker.Services.TokenAuthorizationService;
using Fenvaza.Bruker.Services.XRayCollectionService;
using Fenvaza.Interface.v1;
using NUnit.Framework;
using Rhino.Mocks;
using System;

namespace Fenvaza.Bruker.FenvazaModel
{
    /// <summary>
    /// This is a test class for Bruker. FenvazaImplementationPath is set in the
    /// constructor
    /// </summary>
    [TestFixture("Fenvaza.Bruker.dll")]
    public class FenvazaSecurityTests : IFenvazaSecurityTests
    {
        
        // Stubbed service locator that will be used. The IFenvazaImplementations gets passed a static function to return this service locator.
        [ThreadStatic]
        private static IServiceLocator serviceLocatorStub;

        // Other stubbs
        private IDatasetService datasetService;
        
        /// <summary>
        /// Constructor for injecting implementation path of the used tested
        /// </summary>
        /// <param name="fenvazaImplementationPath"> implementation path</param>
        public FenvazaSecurityTests(string fenvazaImplementationPath) : base(fenvazaImplementationPath)
        {
            // The lambda reads the thread-static field on each call, so every lookup gets the stub
            // that Setup last assigned on the current thread, not the null it holds while the
            // constructor runs.
            FenvazaServices.SetLocationProvider(() => serviceLocatorStub);
        }

        /// <summary>
        /// Setup function
        /// </summary>
        [SetUp]
        public override void Setup()
        {
            // Initialize stubbed implement factory
            serviceLocatorStub = MockRepository.GenerateStub<IServiceLocator>();
            // Every service is stubbed before base.Setup runs. Logging and connection are mocks
            // with no expectations set.
            serviceLocatorStub.Stub(i => i.GetService<ILoggingService>()).Return(MockRepository.GenerateMock<ILoggingService>());
            serviceLocatorStub.Stub(i => i.GetService<IConnectionService>()).Return(MockRepository.GenerateMock<IConnectionService>());
            // Token authorization and datasets use real instances, and each GetService call
            // returns this same object until the next Setup.
            serviceLocatorStub.Stub(i => i.GetService<ITokenAuthorizationService>()).Return(new Services.TokenAuthorizationService.TokenAuthorizationService());
            serviceLocatorStub.Stub(i => i.GetService<IDatasetService>()).Return(new Services.DatasetService.DatasetService());

            // Run base setup
            base.Setup();
        }

        /// <summary>
        /// Tear down function
        /// </summary>
        [TearDown]
        public void TearDown()
        {
            // Base teardown runs before the services are disposed.
            base.TearDown();
            FenvazaServices.Dispose();
        }
    }
}
