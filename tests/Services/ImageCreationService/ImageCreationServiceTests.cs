/*
 * Tests for ImageCreationService that run CreateImages against one simulated input tile under the
 * test directory. A per-thread static IServiceLocator stub serves the services. The constructor
 * registers it as the FenvazaServices location provider, and SetUp rebuilds it with mocked
 * logging, mocked performance logging and a mineral reference database factory whose Connect
 * returns a stub context. Two tests build the service synchronously with calcium regions, atomic
 * number 20. They check that the first result image is non-blank when "Ca" is requested and blank
 * when only "O" is. Result image paths are queued and the files deleted in TearDown. A third test
 * makes MigrateToLatest throw and checks that background-initialised CreateImages fails within ten
 * seconds.
 */
using Fenvaza.Bruker.Services.AcquisitionService;
using Fenvaza.Bruker.Services.AcquisitionService.Acquisition;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.PerformanceLoggingService;
using Fenvaza.Bruker.Services.ServiceContainer;
using Fenvaza.Interface.Dataset;
using Fenvaza.Interface.Dataset.Parameters;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using Fei.Applications.NanoMineral.Database;
using NUnit.Framework;
using Rhino.Mocks;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Fenvaza.Bruker.Services.ImageCreationService
{
    [TestFixture]
    public class ImageCreationServiceTests
    {
        /// <summary>
        /// ThreadStatic gives each thread its own copy of the field, so the provider lambda sees
        /// null when it runs on any thread other than the test thread.
        /// </summary>
        [ThreadStatic]
        private static IServiceLocator serviceLocatorStub;

        private ImageCreationService imageCreationService;
        private List<string> imagesToRemove;
        private IMineralReferenceDbContextFactory mineralReferenceDbContextFactoryStub;

        /// <summary>
        /// The lambda reads the field each time it is invoked, so every test's new stub from SetUp
        /// is what the services locate.
        /// </summary>
        public ImageCreationServiceTests()
        {
            FenvazaServices.SetLocationProvider(() => serviceLocatorStub);
        }

        [SetUp]
        public virtual void Setup()
        {
            // A fresh stub per test keeps stubbed returns and WhenCalled actions from one test out
            // of the next.
            serviceLocatorStub = MockRepository.GenerateStub<IServiceLocator>();

            // Stub out logging service
            serviceLocatorStub.Stub(i => i.GetService<ILoggingService>()).Return(MockRepository.GenerateMock<ILoggingService>());

            // Stub out performance logging service
            var performanceLoggingService = MockRepository.GenerateMock<IPerformanceLoggingService>();
            serviceLocatorStub.Stub(i => i.GetService<IPerformanceLoggingService>()).Return(performanceLoggingService);

            imagesToRemove = new List<string>();

            // Stub out x-ray info
            var mreDbContext = MockRepository.GenerateStub<IMreDbContext>();
            mineralReferenceDbContextFactoryStub = MockRepository.GenerateStub<IMineralReferenceDbContextFactory>();
            // Any connect mode yields the same stub context, so database access by the service
            // returns stub defaults.
            mineralReferenceDbContextFactoryStub.Stub(mre => mre.Connect(Arg<DbConnectMode>.Is.Anything)).Return(mreDbContext);
            serviceLocatorStub.Stub(i => i.GetService<IMineralReferenceDbContextFactory>()).Return(mineralReferenceDbContextFactoryStub);
        }

        [TearDown]
        public void TearDown()
        {
            serviceLocatorStub = null;
            imageCreationService = null;
            mineralReferenceDbContextFactoryStub = null;

            // Removes every result image a test registered; a path whose file no longer exists is
            // skipped.
            foreach (var image in imagesToRemove)
            {
                if (File.Exists(image))
                {
                    File.Delete(image);
                }
            }

            // The list is cleared after deletion so the same paths are not handled twice.
            imagesToRemove.Clear();
        }

        [Test]
        public void CreateImagesTest()
        {
            // Arrange
            var parameters = CreateAcquisitionParametersStub(0, 0, 0);
            var elements = CreateElementsStubs(new List<string> { "Ca" });
            var datasetParameters = MockRepository.GenerateStub<IDataSetParameters>();
            datasetParameters.Stub(ds => ds.Elements).Return(elements);

            // Arrange - Create quantified elements
            var quantifiedElement1 = CreateQuantifiedElement(0, 0, 512, 512, 20, .2);
            var quantifiedElement2 = CreateQuantifiedElement(512, 0, 512, 512, 20, .5);
            var quantifiedElements = new List<QuantifiedElement> { quantifiedElement1, quantifiedElement2 };

            // Act
            imageCreationService = new ImageCreationService(initializeSynchornously: true);
            var results = imageCreationService.CreateImages(parameters, quantifiedElements, datasetParameters);

            // Assert that there are results
            Assert.Greater(results.Results.Count, 0, $"Expect results count to be greater than 0 but was not.");

            // Assert that there is a non blank image present
            using (var resultImage = new Bitmap(results.Results[0].ImageFile))
            {
                Assert.IsFalse(IsBlankImage(resultImage), "Expected image to not be blank but it was.");
                // Every result file is registered, not only the first, so all of them are cleaned
                // up.
                foreach (var acquisitionResult in results.Results)
                {
                    imagesToRemove.Add(acquisitionResult.ImageFile);
                }
            }
        }

        [Test]
        public void CreateImages_DesiredElementsDontExist_ReturnsBlankImage()
        {
            // Arrange
            var parameters = CreateAcquisitionParametersStub(0, 0, 0);
            // Let's only use oxygen, which we know doesn't exist in the input data
            var elements = CreateElementsStubs(new List<string> { "O" });
            var datasetParameters = MockRepository.GenerateStub<IDataSetParameters>();
            datasetParameters.Stub(ds => ds.Elements).Return(elements);

            var quantifiedElement1 = CreateQuantifiedElement(0, 0, 512, 512, 20, .2);
            var quantifiedElement2 = CreateQuantifiedElement(512, 0, 512, 512, 20, .5);
            var quantifiedElements = new List<QuantifiedElement> { quantifiedElement1, quantifiedElement2 };

            // Act
            imageCreationService = new ImageCreationService(initializeSynchornously: true);
            var results = imageCreationService.CreateImages(parameters, quantifiedElements, datasetParameters);

            // Assert
            using (var resultImage = new Bitmap(results.Results[0].ImageFile))
            {
                // Assert that the image is blank
                Assert.IsTrue(IsBlankImage(resultImage), "Expected image returned to be blank when it was not.");
                foreach (var acquisitionResult in results.Results)
                {
                    imagesToRemove.Add(acquisitionResult.ImageFile);
                }
            }
        }

        [Test]
        public void CreateImages_BackgroundInitializationFailed_ThrowsInsteadOfWaiting()
        {
            var datasetParameters = MockRepository.GenerateStub<IDataSetParameters>();
            datasetParameters.Stub(ds => ds.Elements).Return(CreateElementsStubs(new List<string> { "Ca" }));
            // Any call to MigrateToLatest on the factory stub now throws this IOException.
            mineralReferenceDbContextFactoryStub.Stub(mre => mre.MigrateToLatest()).WhenCalled(i => throw new IOException("MRE database is read-only"));
            // The ThreadStatic field reads null on the Task.Run thread, so the provider is
            // switched to a lambda over this local copy of the stub.
            var locator = serviceLocatorStub;
            FenvazaServices.SetLocationProvider(() => locator);
            try
            {
                imageCreationService = new ImageCreationService(initializeSynchornously: false);
                // Task.Run runs CreateImages on a thread-pool thread and captures any exception in
                // the task, so a hang shows up as a timeout rather than a blocked test.
                var creation = System.Threading.Tasks.Task.Run(() => imageCreationService.CreateImages(CreateAcquisitionParametersStub(0, 0, 0), new List<QuantifiedElement>(), datasetParameters));

                // WaitOne returns false if the task has not finished after ten seconds, which
                // fails the test instead of blocking it.
                Assert.IsTrue(((IAsyncResult)creation).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(10)), "CreateImages waits for ever");
                // Task.Exception is an AggregateException whose inner exception is what
                // CreateImages threw; the IOException is expected one level below that, wrapped
                // once.
                Assert.IsInstanceOf<IOException>(creation.Exception.InnerException.InnerException);
            }
            finally
            {
                // The finally block restores the field-reading provider so later tests on this
                // thread see their own SetUp stub.
                FenvazaServices.SetLocationProvider(() => serviceLocatorStub);
            }
        }

        /// <summary>
        /// Reports blank only if every pixel reads as opaque black (0, 0, 0); the first other pixel
        /// returns false.
        /// </summary>
        private bool IsBlankImage(Bitmap elementImage)
        {
            for (int x = 0; x < elementImage.Width; x++)
            {
                for (int y = 0; y < elementImage.Height; y++)
                {
                    if (elementImage.GetPixel(x, y) != Color.FromArgb(0, 0, 0))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private QuantifiedElement CreateQuantifiedElement(int drawnX, int drawnY, int drawnWidth, int drawnHeight, int elementAtomicNumber, double concentration)
        {
            var drawnRegion = new Rectangle(drawnX, drawnY, drawnWidth, drawnHeight);
	        var measuredPoint = MeasuredPoint.CreateNew(System.Guid.NewGuid(), System.Drawing.Point.Empty, System.Drawing.Point.Empty, drawnRegion, null, null, 0, 1.0, 1.0);
            return new QuantifiedElement(measuredPoint, elementAtomicNumber, concentration);
        }

        /// <summary>
        /// The stub's GetElements returns exactly the given symbol list.
        /// </summary>
        private IElements CreateElementsStubs(List<string> desiredElements)
        {
            var elementStub = MockRepository.GenerateStub<IElements>();
            elementStub.Stub(e => e.GetElements()).Return(desiredElements);
            return elementStub;
        }

        /// <summary>
        /// Rhino stub properties keep the values assigned to them, so X, Y, Z and InputImageFiles
        /// read back as set here.
        /// </summary>
        private IAcquisitionParameters CreateAcquisitionParametersStub(int x, int y, int z)
        {
            // The trailing separator makes the folder string end in a path separator.
            string BrukerSimulationData = Path.Combine(TestContext.CurrentContext.TestDirectory, "BrukerSimulator", "BrukerSimulationData", "EdsTileSet") + Path.DirectorySeparatorChar;

            var acquisitionParameters = MockRepository.GenerateStub<IAcquisitionParameters>();
            acquisitionParameters.X = x;
            acquisitionParameters.Y = y;
            acquisitionParameters.Z = z;
            // Y comes before X, each plus one and padded to three digits: Y 11 and X 4 give
            // Tile_012-005-000_0-000.tif.
            var inputFile = Path.Combine(BrukerSimulationData, $"Tile_{acquisitionParameters.Y + 1:000}-{acquisitionParameters.X + 1:000}-000_0-000.tif");
            acquisitionParameters.InputImageFiles = new List<string> { inputFile };
            return acquisitionParameters;
        }
    }
}
