/*
 * NUnit tests for XRayCollectionService that replace its collaborators with Rhino Mocks stubs.
 * Setup points FenvazaServices at a stub locator that returns stub logging and connection
 * services. Tests that need a live connection make the connection stub hand out a stub Bruker
 * service with canned spectra. The tests check that CollectXRays returns one CollectedXRay per
 * location, raises XRayCollected once for each, splits requests by batch size and passes 1000 to
 * the header live-time measurement. They also check that it throws BrukerServiceNotReadyException
 * when the connection is absent or drops.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Fenvaza.Bruker.Services.ConnectionService;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;
using Fenvaza.Bruker.Services.ServiceContainer;
using Fenvaza.Bruker.Services.XRayCollectionService;
using Fenvaza.Bruker.Services.XRayCollectionService.Types;
using BrukerService.Interface;
using BrukerService.Interface.Types;
using NUnit.Framework;
using Rhino.Mocks;

namespace Fenvaza.Bruker.Services.XRayCollectionService
{
    [TestFixture]
    public class XRayCollectionServiceTests
    {
        /// <summary>
        /// Thread-static, so the provider lambda registered in Setup returns the stub set on the
        /// current thread; reads from any other thread get null.
        /// </summary>
        [ThreadStatic]
        private static IServiceLocator serviceContainerStub;
        private ILoggingService loggingServiceStub;
        private IBrukerService brukerServiceStub;
        private IConnectionService connectionServiceStub;
        
        [SetUp]
        public void Setup()
        {
            serviceContainerStub = MockRepository.GenerateStub<IServiceLocator>();
            // From here on, every FenvazaServices lookup reaches this stub, so the code under test
            // resolves the stubs registered below.
            FenvazaServices.SetLocationProvider(() => serviceContainerStub);
            
            
            loggingServiceStub = MockRepository.GenerateStub<ILoggingService>();
            serviceContainerStub.Stub(s => s.GetService<ILoggingService>()).Return(loggingServiceStub);
            
            connectionServiceStub = MockRepository.GenerateStub<IConnectionService>();
            serviceContainerStub.Stub(s => s.GetService<IConnectionService>()).Return(connectionServiceStub);
            
            // Not registered with the locator; the code under test can reach it only through
            // connectionServiceStub.GetBrukerService once that call is stubbed.
            brukerServiceStub = MockRepository.GenerateStub<IBrukerService>();
        }

        [TearDown]
        public void TearDown()
        {
            // After this, the registered provider lambda returns null, so no later test can reuse
            // this test's stubs by accident.
            serviceContainerStub = null;
            loggingServiceStub = null;
            connectionServiceStub = null;
            brukerServiceStub = null;
        }

        

        /// <summary>
        /// Tests that skip this call leave IsConnected at the stub's default of false and
        /// GetBrukerService returning null, which is the not-ready state.
        /// </summary>
        void SetupBrukerService()
        {
            //setup bruker service singletons, and fake/stub the service methods 
             connectionServiceStub.Stub(cs => cs.IsConnected).Return(true);
             connectionServiceStub.Stub(cs => cs.GetBrukerService()).Return(brukerServiceStub);
        }
        
        private XRayCollectionService CreateServiceUnderTest()
        {
            //ConnectionService instantiation is required whenever the XrayCollectionService is constructed, as the XrayCollectionService depends upon it.
            var service = new XRayCollectionService();
            // Raised after construction so that the service observes the connection state set up
            // before CreateServiceUnderTest was called.
            connectionServiceStub.Raise(cs => cs.IsConnectedChanged += null,connectionServiceStub, null);
            var requestedSpectrum = new XRaySpectrum() {ChannelOffset = 1};
            // IgnoreArguments lets every GetSpectrum call match, and WhenCalled writes into the
            // out slot at index 1, so callers receive requestedSpectrum (ChannelOffset 1) whatever
            // channel they ask for.
            brukerServiceStub.Stub(bs =>
                    {
                        //out params cannot be determined by external arguments, so they must be statically defined
                        //so that mocking the service can be done effectively
                        bs.GetSpectrum(1, out _);
                    })
                .IgnoreArguments()
                .WhenCalled(p =>
                {
                    p.Arguments[1] = requestedSpectrum;
                });
            return service;
        }

        [Test]
        public void TestSingleXRayCollection()
        {
            
            SetupBrukerService();


            var collectedXray = (CollectedXRay) null;
            int numberOfXraysCollected = 0;
            var xrayLocation = new XRayLocation(new Point(0,0), new Rectangle(0,0,1,1),null);
            int xRayBatchSize = 100;
            double xRayDwellTime = 0.000001;
            var locations = new List<XRayLocation>{xrayLocation};
            var spectrumResult = new XRaySpectrum();
            // Each batch call returns the same one-element list, which matches the single
            // requested location.
            brukerServiceStub.Stub(bs => bs.StartPointListMeasurementEx(Arg<int>.Is.Anything, Arg<int>.Is.Anything, Arg<XRayCoordinate[]>.Is.Anything, Arg<int>.Is.Anything)).Return(new List<XRaySpectrum>{spectrumResult});
            int headerLiveTime = 0;
            // Captures the second argument of whatever call reaches the stub; the cast assumes
            // that argument arrives as a boxed int.
            brukerServiceStub.Stub(bs => bs.StartSpectrumLifeTimeMeasurement(1, 0)).IgnoreArguments().WhenCalled(p => headerLiveTime = (int)p.Arguments[1]);
            XRayCollectionParameters collectionParams = new XRayCollectionParameters(locations, xRayBatchSize, xRayDwellTime);
            
            //the data from a collected xray that was collected from event notification data
            collectedXray = null;
            numberOfXraysCollected = 0;
            IXRayCollectionService service = CreateServiceUnderTest();
            // Subscribed before CollectXRays runs, so every event raised during collection is
            // counted and the last one is kept.
            service.XRayCollected += (s, o) =>
            {
                collectedXray = o;
                numberOfXraysCollected++;
            };
            var collectedXrays = service.CollectXRays(collectionParams);
            Assert.AreEqual(numberOfXraysCollected, collectedXrays.Count, 
                "number of x-rays returned does not match the number of x-rays collected via event trigger XRayCollected");
            Assert.IsNotNull(collectedXray, "Expected to have triggered off XRayCollected with at least a single x-ray");
            Assert.AreEqual(1, numberOfXraysCollected, $"Expected to collect a single x-ray, but collected {numberOfXraysCollected} x-rays");
            Assert.AreEqual(xrayLocation,collectedXray.XRayLocation, "x-ray collected was not collected at expected location");
            Assert.AreEqual(spectrumResult,collectedXray.Spectrum, "x-ray spectrum collected was not the expected spectrum");
            Assert.AreEqual(1000, headerLiveTime, "the header spectrum is measured for the lower acquisition time limit, 1000 ms");
        }

        /// <summary>
        /// Expected acquisitions are the ceiling of xRayCount / batchSize: 4/2 gives 2, 2/2 gives
        /// 1, and 5/2 gives 3, with a last batch of one.
        /// </summary>
        [Test]
        [TestCase(4, 2, 2)]
        [TestCase(2, 2, 1)]
        [TestCase(5, 2, 3)]
        public void TestBatchingXrayCollection(int xRayCount, int batchSize, int expectedAcquisitionCalls)
        {
            SetupBrukerService();
            var locations = new List<XRayLocation>();
            for (int i = 0; i < xRayCount; i++)
            {
                 // Identical locations are fine here, because the test only counts results and
                 // calls.
                 locations.Add(new XRayLocation(new Point(0, 0), new Rectangle(0, 0, 1, 1), null));
            }
            
            double xRayDwellTime = 0.000001;
            var collectionParams = new XRayCollectionParameters(locations, batchSize, xRayDwellTime);
            
            int batchesCollected = 0;
            int numberOfXraysCollected = 0;
            var generatedSpectrums = new List<XRaySpectrum>(); //generated spectrums corresponding to number of request per batch;
            
            // Return hands back the same list object on every call, and WhenCalled clears and
            // refills it first. Each call therefore returns one new spectrum per coordinate in
            // that batch; with 5 locations in batches of 2, the sizes are 2, 2, then 1.
            brukerServiceStub.Stub(bs =>
                    bs.StartPointListMeasurementEx(Arg<int>.Is.Anything, Arg<int>.Is.Anything, Arg<XRayCoordinate[]>.Is.Anything, Arg<int>.Is.Anything))
                .IgnoreArguments()
                .WhenCalled(p =>
                {
                    generatedSpectrums.Clear();
                    // Index 2 is the coordinate array; if it is not an XRayCoordinate[], the
                    // as-cast yields null and the foreach throws.
                    var rayCoords = p.Arguments[2] as XRayCoordinate[];
                    foreach (var _ in rayCoords)
                    {
                        generatedSpectrums.Add(new XRaySpectrum());
                    }
                    // One stub call is counted per batch acquisition, which gives the total
                    // compared with expectedAcquisitionCalls.
                    batchesCollected++;
                })
                .Return(generatedSpectrums);
            
            IXRayCollectionService service = CreateServiceUnderTest();
            service.XRayCollected += (s, o) =>
            {
                numberOfXraysCollected++;
            };
            var collectedXrays = service.CollectXRays(collectionParams);
            // Checks that the batch sizes add up to the request: every location comes back exactly
            // once, including the short final batch.
            Assert.AreEqual(xRayCount, collectedXrays.Count,"did not collect the number of expected x-rays.");
            Assert.AreEqual(numberOfXraysCollected,collectedXrays.Count, 
                "number of x-rays returned does not match the number of x-rays collected via event trigger XRayCollected");
            Assert.AreEqual(expectedAcquisitionCalls, batchesCollected, 
                "number of batch acquisitions didnt match the expected number based on number of xrays and batch size.");
        }
        
        [Test]
        public void ExpectExceptionWhenBrukerNotReady()
        {
            // SetupBrukerService is deliberately not called, so the service is constructed and
            // asked to collect while the stub still reports disconnected.
            var locations = new List<XRayLocation>{new XRayLocation(new Point(0, 0), new Rectangle(0, 0, 1, 1), null)};
            double xRayDwellTime = 0.000001;
            var collectionParams = new XRayCollectionParameters(locations, 1, xRayDwellTime);
            IXRayCollectionService service = CreateServiceUnderTest();
            Assert.Throws<BrukerServiceNotReadyException>(() => service.CollectXRays(collectionParams),
                "expected a BrukerServiceNotReadyException when the bruker service is not connected or setup yet.");
        }

        [Test]
        public void ExpectExceptionWhenBrukerConnectionLost()
        {
            var connected = true;
            // WhenCalled reads the captured local each time, so setting connected later changes
            // what IsConnected reports without restubbing.
            connectionServiceStub.Stub(cs => cs.IsConnected).WhenCalled(p => p.ReturnValue = connected);
            connectionServiceStub.Stub(cs => cs.GetBrukerService()).Return(brukerServiceStub);
            var locations = new List<XRayLocation>{new XRayLocation(new Point(0, 0), new Rectangle(0, 0, 1, 1), null)};
            IXRayCollectionService service = CreateServiceUnderTest();

            // The state flips before the event is raised, so any IsConnected read triggered by the
            // event already returns false.
            connected = false;
            connectionServiceStub.Raise(cs => cs.IsConnectedChanged += null, connectionServiceStub, null);

            Assert.Throws<BrukerServiceNotReadyException>(() => service.CollectXRays(new XRayCollectionParameters(locations, 1, 0.000001)),
                "expected a BrukerServiceNotReadyException once the connection to the bruker service is lost.");
        }
    }
}
