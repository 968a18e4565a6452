/*
 * Unit tests for ClassificationService that swap every dependency for a Rhino Mocks stub served
 * through a per-test service locator. Setup registers fresh stubs before each test, and each test
 * then calls one of two helpers to arm the behaviour it needs. The ClassifyXRays tests count
 * classifier calls, check the returned list and watch flags flipped by database stubs. The
 * PrepareForNewClassification tests capture the objects passed to CalibrateSpectralEngine and
 * check that each settings value lands in the expected field.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using BrukerService.Interface.Types;
using Fenvaza.Bruker.Services.ClassificationService.Types;
using Fenvaza.Bruker.Services.DatabaseService;
using Fenvaza.Bruker.Services.DatabaseService.Types;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;
using Fenvaza.Bruker.Services.ServiceContainer;
using Fenvaza.Bruker.Services.XRayCollectionService.Types;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using NUnit.Framework;
using Rhino.Mocks;

namespace Fenvaza.Bruker.Services.ClassificationService
{
    [TestFixture]
    public class ClassificationServiceTests
    {
        /// <summary>
        /// Static so the provider lambda registered in the constructor can read it. ThreadStatic
        /// gives each thread its own stub, so fixtures running on other threads do not see this
        /// one.
        /// </summary>
        [ThreadStatic]
        static IServiceLocator serviceLocatorStub;
        private IDatabaseService databaseServiceStub;
        private IMeasuredPointCreator measuredPointCreatorStub;
        private IElementClassifier elementClassifier;
        /// <summary>
        /// Flags set by the database stubs' WhenCalled callbacks; SetupForClassifyXrays resets them
        /// because fields on the fixture instance can outlive a single test.
        /// </summary>
        private bool measuredPointsSaved;
        private bool quantificationsSaved;
        /// <summary>
        /// Incremented once per Classify call, so after classifying the two setup X-rays it should
        /// read 2.
        /// </summary>
        private int classifyCallsMade;
        private Guid tileSetGuid;
        private Point tileId;
        private List<CollectedXRay> collectedXrays;
        private QuantifiedElement expectedQuantifiedElement;
        private ClassificationCalibrationSettings expectedSettings;
        /// <summary>
        /// Hold the arguments captured from CalibrateSpectralEngine so the tests can inspect what
        /// the service built from the settings.
        /// </summary>
        private SystemConfiguration resultingConfig;
        private SystemCalibration resultingCalibration;
        /// <summary>
        /// Distinct expected values, so a property copied into the wrong target field makes its
        /// assertion fail.
        /// </summary>
        private double expectedCurrentMnFwhmKv = 9.0;
        private double expectedCountRateCalibration = 12.1;
        private string expectedSemModel = "crazySem2.0";
        private string expectedXrayDetectorModel = "super detector";
        private double expectedBeamVoltageKeV = 9001.0;

        public ClassificationServiceTests()
        {
            // The lambda reads the static field on every lookup rather than capturing its current
            // value, so each test's Setup can replace the stub without registering the provider
            // again.
            FenvazaServices.SetLocationProvider(() => serviceLocatorStub);
        }

        [SetUp]
        public void Setup()
        {
            // A fresh locator is built per test so stubbed returns from one test cannot leak into
            // another; the logging service is a plain mock with no expectations and is only there
            // to satisfy lookups.
            serviceLocatorStub = MockRepository.GenerateStub<IServiceLocator>();
            serviceLocatorStub.Stub(i => i.GetService<ILoggingService>()).Return(MockRepository.GenerateMock<ILoggingService>());

            databaseServiceStub = MockRepository.GenerateStub<IDatabaseService>();
            serviceLocatorStub.Stub(s => s.GetService<IDatabaseService>()).Return(databaseServiceStub);
            measuredPointCreatorStub = MockRepository.GenerateStub<IMeasuredPointCreator>();
            serviceLocatorStub.Stub(i => i.GetService<IMeasuredPointCreator>()).Return(measuredPointCreatorStub);
            // Registered here without behaviour; SetupForClassifyXrays or
            // SetupForPrepareForNewClassification adds the stubbed calls a test needs.
            elementClassifier = MockRepository.GenerateStub<IElementClassifier>();
            serviceLocatorStub.Stub(i => i.GetService<IElementClassifier>()).Return(elementClassifier);
        }


        [TearDown]
        public void TearDown()
        {
            // Clearing the stubs means any locator lookup after a test returns null instead of a
            // stale stub.
            serviceLocatorStub = null;
            databaseServiceStub = null;
            measuredPointCreatorStub = null;
            elementClassifier = null;
        }

        void SetupForClassifyXrays()
        {
            measuredPointsSaved = false;
            quantificationsSaved = false;

            // Both save calls accept any arguments and only flip a flag, so the tests prove a save
            // happened but not what was saved.
            databaseServiceStub.Stub(db => db.SaveMeasuredPoints(
                Arg<List<MeasuredPoint>>.Is.Anything,
                Arg<XrayIOIdentifier>.Is.Anything)).WhenCalled(p => measuredPointsSaved = true); ;
            databaseServiceStub.Stub(db => db.SaveQuantifications(
                Arg<List<QuantifiedElement>>.Is.Anything,
                Arg<XrayIOIdentifier>.Is.Anything)).WhenCalled(p => quantificationsSaved = true); ;
            // One empty measured point is returned for every X-ray, so the tests check counts and
            // wiring rather than the values of the points.
            var expectedMeasuredPoint = new MeasuredPoint(Guid.Empty, Point.Empty, Point.Empty, Rectangle.Empty, null, Guid.Empty, null, 0, 0.0, 0.0);
            measuredPointCreatorStub.Stub(m => m.CreateMeasuredPointFromXray(
                Arg<CollectedXRay>.Is.Anything,
                Arg<Guid>.Is.Anything,
                Arg<Point>.Is.Anything,
                Arg<int>.Is.Anything)).Return(expectedMeasuredPoint);

            tileSetGuid = Guid.NewGuid();
            tileId = new Point(0, 0);
            // Two X-rays at different positions, so every count assertion expects 2.
            collectedXrays = new List<CollectedXRay>()
            {
                new CollectedXRay(new XRaySpectrum(), CreateLocation(0,0)),
                new CollectedXRay(new XRaySpectrum(), CreateLocation(1,1))
            };

            expectedQuantifiedElement = new QuantifiedElement(expectedMeasuredPoint, 1, 0.0);

            classifyCallsMade = 0;
            // Each Classify call returns a one-element list holding the same instance. With two
            // X-rays the service should make 2 calls and, if it merges the lists, return 2
            // elements.
            elementClassifier.Stub(c => c.Classify(
                Arg<MeasuredPoint>.Is.Anything,
                Arg<XrayIOIdentifier>.Is.Anything)).WhenCalled(p => { classifyCallsMade++; }).Return(new List<QuantifiedElement>() { expectedQuantifiedElement });
        }

        void SetupForPrepareForNewClassification()
        {
            expectedSettings = new ClassificationCalibrationSettings()
            {
                CurrentMnFwhmKv = expectedCurrentMnFwhmKv,
                CountRateCalibration = expectedCountRateCalibration,
                SemModel = expectedSemModel,
                XrayDetectorModel = expectedXrayDetectorModel,
                BeamVoltageKeV = expectedBeamVoltageKeV
            };

            // Instead of returning a value, the stub records the two arguments so each test can
            // read the configuration and calibration the service passed in.
            elementClassifier.Stub(e => e.CalibrateSpectralEngine(Arg<SystemConfiguration>.Is.Anything, Arg<SystemCalibration>.Is.Anything))
                .WhenCalled(r =>
                {
                    resultingConfig = (SystemConfiguration)r.Arguments[0];
                    resultingCalibration = (SystemCalibration)r.Arguments[1];
                });
        }

        XRayLocation CreateLocation(int x, int y)
        {
            // A 1x1 region at the origin with a null mask; only the position differs between the
            // setup X-rays.
            return new XRayLocation(new Point(x, y), new Rectangle(0, 0, 1, 1), null);
        }

        [Test]
        public void ClassifyXrays_EnsureCorrentNumberOfClassifyCallsMade()
        {
            SetupForClassifyXrays();
            
            ClassificationService service = new ClassificationService();
            service.ClassifyXRays(collectedXrays, tileSetGuid, tileId);

            // Expects exactly one Classify call per collected X-ray: 2 X-rays should give 2 calls.
            Assert.AreEqual(collectedXrays.Count, classifyCallsMade, $"Expected to have {collectedXrays.Count} classification calls, but received {classifyCallsMade}");
        }

        [Test]
        public void ClassifyXrays_EnsureSameNumberOfQuantifiedElementsAsCollectedXrays()
        {
            SetupForClassifyXrays();

            ClassificationService service = new ClassificationService();
            List<QuantifiedElement> result = service.ClassifyXRays(collectedXrays, tileSetGuid, tileId);

            // Because each stubbed Classify call returns one element, a result count of 2 shows
            // one element per X-ray made it into the returned list.
            Assert.AreEqual(collectedXrays.Count, result.Count, $"Expected to have {collectedXrays.Count} quantified elements returned, but received {result.Count}");
        }

        [Test]
        public void ClassifyXrays_EnsureExpectedQuantificationsAreReturned()
        {
            SetupForClassifyXrays();

            ClassificationService service = new ClassificationService();
            List<QuantifiedElement> result = service.ClassifyXRays(collectedXrays, tileSetGuid, tileId);

            foreach (var element in result)
            {
                // Every element should be the instance the Classify stub returned, which shows the
                // service passes the classifier's output through as it is.
                Assert.AreEqual(expectedQuantifiedElement, element, "Expected each quantified element returned to match the expected on created during setup, but it doesn't.");
            }
        }

        [Test]
        public void ClassifyXrays_EnsureMeasuredPointsAreSaved()
        {
            SetupForClassifyXrays();

            ClassificationService service = new ClassificationService();
            service.ClassifyXRays(collectedXrays, tileSetGuid, tileId);

            // Only passes if the service calls SaveMeasuredPoints at least once during
            // classification.
            Assert.IsTrue(measuredPointsSaved, "Measured points were supposed to be saved, but weren't");
        }

        [Test]
        public void ClassifyXrays_EnsureQuanficiationsSaved()
        {
            SetupForClassifyXrays();

            ClassificationService service = new ClassificationService();
            service.ClassifyXRays(collectedXrays, tileSetGuid, tileId);

            // Only passes if SaveQuantifications is called at least once during classification.
            Assert.IsTrue(quantificationsSaved, "quantifications were supposed to be saved, but weren't");
        }

        [Test]
        public void PrepareForNewClassification_ConfigurationSet()
        {
            SetupForPrepareForNewClassification();

            ClassificationService service = new ClassificationService();
            service.PrepareForNewClassification(expectedSettings);

            // Non-null means CalibrateSpectralEngine was called and received a configuration
            // object.
            Assert.IsNotNull(resultingConfig, "configuration was never set during prepare for classification.");
        }

        [Test]
        public void PrepareForNewClassification_CalibrationSet()
        {
            SetupForPrepareForNewClassification();

            ClassificationService service = new ClassificationService();
            service.PrepareForNewClassification(expectedSettings);

            Assert.IsNotNull(resultingCalibration, "calibration was never set during prepare for classification.");
        }

        [Test]
        public void PrepareForNewClassification_BeamVoltageSetCorrectly()
        {
            SetupForPrepareForNewClassification();

            ClassificationService service = new ClassificationService();
            service.PrepareForNewClassification(expectedSettings);

            // BeamVoltageKeV should be copied into the configuration object, not the calibration
            // object.
            Assert.AreEqual(expectedBeamVoltageKeV, resultingConfig.BeamVoltageKeV, "expected configuration value for BeamVoltageKeV did not match what was expected");
        }

        [Test]
        public void PrepareForNewClassification_SemModelSetCorrectly()
        {
            SetupForPrepareForNewClassification();

            ClassificationService service = new ClassificationService();
            service.PrepareForNewClassification(expectedSettings);

            // The settings property SemModel maps to the configuration property SEMModel; the
            // names differ only in case.
            Assert.AreEqual(expectedSemModel, resultingConfig.SEMModel, "expected configuration value for SEMModel did not match what was expected");
        }

        [Test]
        public void PrepareForNewClassification_XrayDetectorSetCorrectly()
        {
            SetupForPrepareForNewClassification();

            ClassificationService service = new ClassificationService();
            service.PrepareForNewClassification(expectedSettings);

            // XrayDetectorModel maps to XRayDetectorModel on the configuration object.
            Assert.AreEqual(expectedXrayDetectorModel, resultingConfig.XRayDetectorModel, "expected configuration value for XRayDetectorModel did not match what was expected");
        }

        [Test]
        public void PrepareForNewClassification_CountRateCalibrationSetCorrectly()
        {
            SetupForPrepareForNewClassification();

            ClassificationService service = new ClassificationService();
            service.PrepareForNewClassification(expectedSettings);

            // CountRateCalibration should go to the calibration object rather than the
            // configuration object.
            Assert.AreEqual(expectedCountRateCalibration, resultingCalibration.CountRateCalibration, "expected calibration value for CountRateCalibration did not match what was expected");
        }

        [Test]
        public void PrepareForNewClassification_CurrentMnFwhmKvSetCorrectly()
        {
            SetupForPrepareForNewClassification();

            ClassificationService service = new ClassificationService();
            service.PrepareForNewClassification(expectedSettings);

            // CurrentMnFwhmKv should also go to the calibration object; together with the three
            // configuration tests, this covers all five settings.
            Assert.AreEqual(expectedCurrentMnFwhmKv, resultingCalibration.CurrentMnFwhmKv, "expected calibration value for CurrentMnFwhmKv did not match what was expected");
        }
    }
}
