/*
 * NUnit fixture that runs its inherited Fenvaza tests against a Fenvaza built on stubbed services.
 * The service lookup is routed to a thread-static locator stub that each CreateFenvaza call
 * replaces. That stub returns mocks for connection, logging, performance logging, settings and
 * dataset services. TearDown runs the base teardown and then disposes the service container.
 */
using System;
using Fenvaza.Bruker.Services;
using Fenvaza.Bruker.Services.ConnectionService;
using Fenvaza.Bruker.Services.DatasetService;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.PerformanceLoggingService;
using Fenvaza.Bruker.Services.ServiceContainer;
using Fenvaza.Bruker.Services.SettingsService;
using Fenvaza.Bruker.SettingsModel;
using Fenvaza.Interface;
using Fenvaza.Interface.Dataset;
using Fenvaza.Interface.Log;
using NUnit.Framework;
using Rhino.Mocks;

namespace Fenvaza.Bruker.FenvazaModel
{
    [TestFixture]
    public class FenvazaTests : IFenvazaTests
    {
        public FenvazaTests()
        {
            WindsorSetup();
        }

        private void WindsorSetup()
        {
            // The lambda reads the field on each lookup, so it returns the stub most recently made
            // on the current thread, or null before CreateFenvaza has run.
            FenvazaServices.SetLocationProvider(() => serviceLocatorStub);
        }

        /// <summary>
        /// Each thread has its own copy, which stays null on a thread until CreateFenvaza runs
        /// there.
        /// </summary>
        [ThreadStatic]
        private static IServiceLocator serviceLocatorStub;
        
        private IConnectionService connectionServiceStub;
        
        private IDatasetService datasetService;
        
        protected override IFenvaza CreateFenvaza()
        {
            serviceLocatorStub = MockRepository.GenerateStub<IServiceLocator>();
            connectionServiceStub = MockRepository.GenerateMock<IConnectionService>();
            serviceLocatorStub
                .Stub(i => i.GetService<IConnectionService>())
                .Return(connectionServiceStub);
            // Gives the connection status property a fixed string instead of the mock's default
            // value.
            connectionServiceStub
                .Stub(x => x.ConnectionStatusMessage)
                .Return("soemthing went wrong!!!!!!!!!!!!!!!");
            serviceLocatorStub
                .Stub(i => i.GetService<ILoggingService>())
                .Return(MockRepository.GenerateMock<ILoggingService>());
            serviceLocatorStub
                .Stub(i => i.GetService<IPerformanceLoggingService>())
                .Return(MockRepository.GenerateMock<IPerformanceLoggingService>());
            serviceLocatorStub
                .Stub(i => i.GetService<ISettingsService>())
                .Return(MockRepository.GenerateMock<ISettingsService>());

            // CreateNewDataset("workspace") returns one fixed dataset, and GetExistingDataset with
            // that dataset's Id returns a new Dataset object with the same id.
            datasetService = MockRepository.GenerateMock<IDatasetService>();
            var workspace = "workspace"; 
            var dataset = new DatasetModel.Dataset(workspace);
            datasetService
                .Stub(i => i.CreateNewDataset(workspace))
                .Return(dataset);
            datasetService
                .Stub(i => i.GetExistingDataset(dataset.Id, workspace))
                .Return(new DatasetModel.Dataset(dataset.Id, workspace));
            serviceLocatorStub
                .Stub(i => i.GetService<IDatasetService>())
                .Return(datasetService);
            
            // applicationLoggerStub comes from the base fixture.
            return new Fenvaza(applicationLoggerStub);
        }
        
        [TearDown]
        public void TearDown()
        {
            base.TearDown();
            // Runs after the base teardown so that the services are released only after the base
            // cleanup has finished.
            FenvazaServices.Dispose();
        }
    }
}
