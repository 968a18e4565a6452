/*
 * Checks scan map generation by running grid and centroid strategies over bitmaps and counting the
 * X-ray locations or the pixels they produce. `Setup` registers logging and performance logging
 * stubs with a thread-static service locator and builds the `ScanMapService` under test from a
 * configuration stub. The tests either make a uniform grey bitmap in memory or load TIFF files
 * from the `BrukerTestImages` folder under the test directory. They then assert on
 * `Locations.Count`, on the number of zero pixels left after drawing grid regions, or on a
 * pixel-by-pixel comparison with a stored image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Fenvaza.Bruker.Common;
using Fenvaza.Bruker.Services.ConfigurationService;
using Fenvaza.Bruker.Services.ServiceContainer;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies.GriddedScanMapStrategy;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.PerformanceLoggingService;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Rhino.Mocks;
using NUnit.Framework;
using ClassifiedResult.Interface.Particles;
using ImageProcessing.ParticleProcessing;
using ScanMapImage = Fenvaza.Bruker.Services.ScanMapService.ScanStrategies.ScanMapImage;

namespace Fenvaza.Bruker.Services.ScanMapService
{
    [TestFixture]
    public class ScanMapServiceTests
    {
        /// <summary>
        /// Each test thread keeps its own stub, and the provider set in the constructor reads it on
        /// every call.
        /// </summary>
        [ThreadStatic]
        private static IServiceLocator serviceLocatorStub;

        private ScanMapService scanMapService;
        private IConfigurationService configurationServiceStub;

        public ScanMapServiceTests()
        {
            FenvazaServices.SetLocationProvider(() => serviceLocatorStub);
        }
        /// <summary>
        /// Resolved from the NUnit test directory, so the image files must be deployed next to the
        /// test assembly.
        /// </summary>
        string testImagedir = Path.Combine(TestContext.CurrentContext.TestDirectory, "BrukerTestImages");

        /// <summary>
        /// Walks every column and row and counts pixels equal to 0. `Get&lt;UInt16&gt;(y, x)` takes
        /// the row first, and reads each pixel as one unsigned 16-bit value.
        /// </summary>
        private int NumberOf0Pixels(OpenCvSharp.Mat image)
        {
            int countOf0 = 0;
            for (int x = 0; x < image.Width; x++)
            {
                for (int y = 0; y < image.Height; y++)
                {
                    var p = image.Get<UInt16>(y, x);
                    if (p == 0)
                    {
                        countOf0++;
                    }
                }
            }
            return countOf0;
        }

        /// <summary>
        /// `SetPixel` is called for every pixel, so the bitmap ends up a single uniform non-black
        /// shade with no background regions.
        /// </summary>
        private void SetImageToGrey(Bitmap image)
        {
            for (int x = 0; x < image.Width; x++)
            {
                for (int y = 0; y < image.Height; y++)
                {
                    image.SetPixel(x, y, System.Drawing.Color.Gray);
                }
            }
        }

        /// <summary>
        /// The configuration stub returns a minimum grain size of 3 µm before it is passed to the
        /// `ScanMapService` constructor.
        /// </summary>
        [SetUp]
        public virtual void Setup()
        {
            serviceLocatorStub = MockRepository.GenerateStub<IServiceLocator>();
            serviceLocatorStub.Stub(i => i.GetService<ILoggingService>()).Return(MockRepository.GenerateMock<ILoggingService>());
            serviceLocatorStub.Stub(i => i.GetService<IPerformanceLoggingService>()).Return(MockRepository.GenerateMock<IPerformanceLoggingService>());

            configurationServiceStub = MockRepository.GenerateStub<IConfigurationService>();
            configurationServiceStub.Stub(c => c.MinimumGrainSizeInMicrons).Return(3);
            scanMapService = new ScanMapService(configurationServiceStub);

            serviceLocatorStub.Stub(s => s.GetService<IConfigurationService>()).Return(configurationServiceStub);
        }


        /// <summary>
        /// A uniform grey 1536×1536 image at 3.072 pixels per µm spans 500 µm on each side. With
        /// 2.5 µm spacing, the grid regions drawn over it must leave no pixel at 0.
        /// </summary>
        [Test]
        public void EnsureGridMapCoversWholeImage()
        {
            var griddedScanMapStrategy = new GriddedScanMapStrategy();
            var height = 1536;
            var width = 1536;
            using (Bitmap bitmap = new Bitmap(width, height))
            {
                SetImageToGrey(bitmap);
                // `BackgroundBse` 0 means no part of the grey image counts as background, so the
                // grid is expected to cover every pixel.
                var scanMapSettings = new ScanMapSettings
                {
                    BackgroundBse = 0,
                    PixelsPerMicron = 3.072,
                    Resolution = new System.Drawing.Size(width, height),
                    XRaySpacingInMicrometers = 2.5,
                    ScanMode = ScanMode.Grid,
                    GrainSizeInMicrons = 3
                };

                var scanMap = griddedScanMapStrategy.CreateScanMap(bitmap, scanMapSettings, CancellationToken.None, null);
                ScanMapImage gridResultSummed = scanMap.ScanMapImages[0];
                // Draws the regions of all locations onto the first scan map image. Any pixel
                // still at 0 afterwards lies outside every region.
                gridResultSummed.DrawGridRegions(scanMap.Locations, true);
                var numberofZeroPixels = NumberOf0Pixels(gridResultSummed.Image);
                Assert.AreEqual(0, numberofZeroPixels, string.Format("Expected to have 0 pixels with the value 0 as the grid map should have covered the whole image. Found {0} 0 value pixels.", numberofZeroPixels));
            }
        }

        /// <summary>
        /// At 1 pixel per µm and 1 µm spacing, the stored test image must yield exactly 25
        /// locations.
        /// </summary>
        [Test]
        public virtual void GridMapHasCorrectLocationCount()
        {
            using (var image = Image.FromFile(Path.Combine(testImagedir, "./testBSEImage.tif")))
            using (var bitmap = new Bitmap(image))
            {
            var cancellationToken = new CancellationTokenSource().Token;
            var scanMapSettings = new ScanMapSettings
            {
                ScanMode = ScanMode.Grid,
                BackgroundBse = 0,
                PixelsPerMicron = 1.0,
                Resolution = new System.Drawing.Size(bitmap.Width, bitmap.Height),
                XRaySpacingInMicrometers = 1.0
            };
            var scanMap = scanMapService.GetScanMap(bitmap, scanMapSettings, cancellationToken, null);
            Assert.AreEqual(25, scanMap.Locations.Count);
            }
        }

        /// <summary>
        /// The test cases show that each 0.25 rise in `BackgroundBse` removes 20 locations, from
        /// 100 at threshold 0 down to 0 at threshold 1.0.
        /// </summary>
        [Test]
        [TestCase(1.0, 0)]
        [TestCase(0.75, 40)]
        [TestCase(0.5, 60)]
        [TestCase(0.25, 80)]
        [TestCase(0, 100)]
        public void BSEThresholdUsed_GridMode(double threshold, int expectedPoints)
        {
            using (var image = Image.FromFile(Path.Combine(testImagedir, "testBSEShades_100-75-50-25-0.tif")))
            using (var bitmap = new Bitmap(image))
            {
            var cancellationToken = new CancellationTokenSource().Token;
            var scanMapSettings = new ScanMapSettings
            {
                ScanMode = ScanMode.Grid,
                BackgroundBse = threshold,
                PixelsPerMicron = 1.0,
                Resolution = new System.Drawing.Size(bitmap.Width, bitmap.Height),
                XRaySpacingInMicrometers = 1.0
            };
            var scanMap = scanMapService.GetScanMap(bitmap, scanMapSettings, cancellationToken, null);
            Assert.AreEqual(expectedPoints, scanMap.Locations.Count, string.Format("Expected {0} xray locations but returned {1} locations in grid mode.", expectedPoints, scanMap.Locations.Count));
            }
        }
        [Test]
        [ManualTest]
        [Ignore("Produces different results when run in parallel with other scanmap tests")]
        public virtual void CentroidMapProducesExpectedImage()
        {
            using (var image = Image.FromFile(Path.Combine(testImagedir, "testBSEImage3.tif")))
            using (var bitmap = new Bitmap(image))
            {
            var cancellationToken = new CancellationTokenSource().Token;
            var scanMapSettings = new ScanMapSettings
            {
                ScanMode = ScanMode.Centroid,
                BackgroundBse = 0,
                PixelsPerMicron = 1.0,
                Resolution = new System.Drawing.Size(bitmap.Width, bitmap.Height),
                XRaySpacingInMicrometers = 10.0
            };
            var scanMap = scanMapService.GetScanMap(bitmap, scanMapSettings, cancellationToken, null);
            // Unlike `testImagedir`, the expected output is looked up directly in the test
            // directory.
            string pathToExpectedOutput = string.Concat(Path.Combine(TestContext.CurrentContext.TestDirectory, "testBSEImage3_centroidExpectedOutput"), ".tif");
            AreImagesSame(Cv2.ImRead(pathToExpectedOutput, ImreadModes.Unchanged), scanMap.ScanMapImages[0].Image);
            }
        }

        /// <summary>
        /// Asserts that the two images have equal rows and columns, then compares each pixel by row
        /// and column. Only the fourth 16-bit channel is compared, so differences in the first
        /// three channels pass.
        /// </summary>
        private void AreImagesSame(OpenCvSharp.Mat expectedImage, OpenCvSharp.Mat image)
        {
            Assert.AreEqual(expectedImage.Rows, image.Rows);
            Assert.AreEqual(expectedImage.Cols, image.Cols);

            for (int u = 0; u < expectedImage.Rows; u++)
            {
                for (int v = 0; v < expectedImage.Cols; v++)
                {
                    // The tolerance of 1 allows each compared value to differ by one step of the
                    // 16-bit range.
                    Assert.AreEqual(expectedImage.At<OpenCvSharp.Vec4w>(u, v).Item3, image.At<OpenCvSharp.Vec4w>(u, v).Item3, 1, string.Format("Different pixel value at [{0}, {1}]", u, v));
                }
            }
        }
    }
}
