using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrukerService.Interface.Types;
using Fenvaza.Bruker.Common;
using Fenvaza.Bruker.FenvazaModel.DatasetModel;
using Fenvaza.Bruker.Services;
using Fenvaza.Bruker.Services.ConfigurationService;
using Fenvaza.Bruker.Services.DatabaseService;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using Fenvaza.Bruker.Services.ScanMapService;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;
using NUnit.Framework;
using OpenCvSharp;

namespace Fenvaza.Bruker.Tests
{
    [TestFixture]
    public class AcquisitionTests : PluginTestBase
    {
        // 8 micron grid on 1 px per micron: 6 x 6 points on the first grain, 5 x 5 on the second.
        private static readonly Rectangle[] Grains = { new Rectangle(16, 16, 48, 48), new Rectangle(80, 72, 40, 40) };

        /// <summary>
        /// The expected numbers come from Grains: 36 + 25 = 61 grid points. Their 8 x 8 regions
        /// cover 48 x 48 + 40 x 40 = 2304 + 1600 = 3904 pixels, which is 61 x 64.
        /// </summary>
        [Test]
        public void Acquire_GridMode_ImagesPointsAndQuantificationsFollowTheSample()
        {
            LoadPlugin("Si=0.47,O=0.53");
            var dataset = CreateDataset();
            // DwellTime is in seconds, as its 1 ms bound in DatasetTests shows, so each X-ray here
            // dwells 20 ms.
            dataset.Parameters.DwellTime.Value = 0.02;
            var tile = WriteTile(Grains);

            dataset.Acquire(Tile(tile));

            var channels = dataset.Results.Channels.Select(c => c.Name).ToList();
            // There is one channel for BSE and one per requested element, named in full. Calcium
            // comes from CreateDataset's default element list, even though the sample has none.
            CollectionAssert.AreEquivalent(new[] { "BSE 1", "Silicon", "Oxygen", "Calcium" }, channels);
            Assert.AreEqual(4, dataset.Results.ImageResults.Count);
            var silicon = ReadElementImage(dataset, "Silicon");
            var oxygen = ReadElementImage(dataset, "Oxygen");
            // OpenCvSharp's At takes the row first, then the column, and (4, 4) lies outside both
            // grains.
            Assert.AreEqual(0, silicon.At<ushort>(4, 4), "background below the BSE threshold stays black");
            // The pixel values are fractions scaled to 65535. At 0.47 the expected value is about
            // 30800, and the 0.08 tolerance allows for counting noise; (row 20, column 20) lies
            // inside the first grain.
            Assert.AreEqual(0.47, silicon.At<ushort>(20, 20) / 65535.0, 0.08);
            // Row 100 and column 90 fall inside the second grain, which spans x 80 to 120 and y 72
            // to 112.
            Assert.AreEqual(0.53, oxygen.At<ushort>(100, 90) / 65535.0, 0.08);
            Assert.AreEqual(0, ReadElementImage(dataset, "Calcium").CountNonZero());
            // The count is exact, so the regions neither overlap nor spill onto the background: 61
            // x 64 = 3904, the total area of the two grains.
            Assert.AreEqual(61 * 64, silicon.CountNonZero(), "every X-ray lights its 8 x 8 region");

            Assert.AreEqual(61L, Query("select count(*) from MeasuredPoints")[0][0]);
            // ToDictionary is keyed by element symbol; each row holds the symbol, the average
            // concentration and the number of rows.
            var quantifications = Query("select Element, avg(Concentration), count(*) from QuantifiedElements group by Element")
                .ToDictionary(q => (string)q[0]);
            Assert.AreEqual(0.53, (double)quantifications["O"][1], 0.03);
            Assert.AreEqual(0.47, (double)quantifications["Si"][1], 0.03);
            Assert.AreEqual(61L, quantifications["Si"][2]);
            // An element the sample lacks gets no QuantifiedElements rows at all, not rows with
            // zero.
            Assert.IsFalse(quantifications.ContainsKey("Ca"));
            // Opening the workspace's X-ray file here also shows that the acquisition has released
            // it.
            using (var xrays = new QemScan.SampleMeasurement.XrayIO())
            {
                Assert.IsTrue(xrays.OpenAndAppendExistingFile(Path.Combine(Workspace, "XRayData.isdx"), false));
                Assert.AreEqual(61, xrays.SpectraCount, "one spectrum per X-ray");
            }

            // The same image at tile X = 1 joins the existing tile set, so PixelsXrayed grows from
            // 61 to 2 x 61 = 122.
            dataset.Acquire(Tile(tile, 1));
            Assert.AreEqual(1L, Query("select count(*) from TileSets")[0][0], "a second tile adds to the same tile set");
            Assert.AreEqual(122L, Query("select PixelsXrayed from TileSets")[0][0]);
        }

        /// <summary>
        /// A tile whose image cannot be loaded must leave no points behind; otherwise the next
        /// tile's count would exceed the 61 of the grains.
        /// </summary>
        [Test]
        public void Acquire_AfterATileThatCouldNotBeLoaded_MeasuresEachXRayOnce()
        {
            LoadPlugin();
            var dataset = CreateDataset();
            // NUnit's Assert.Throws requires this exact exception type, not a subclass.
            Assert.Throws<Exception>(() => dataset.Acquire(Tile(Path.Combine(Workspace, "missing.tif"))));

            dataset.Acquire(Tile(WriteTile(Grains)));

            Assert.AreEqual(61L, Query("select count(*) from MeasuredPoints")[0][0]);
        }

        [Test]
        public void XRayProcessor_FailingToStart_ReportsTheCauseAndReleasesTheXRayFile()
        {
            // No device is needed here, because the processor is built by hand with its own
            // spectrum header.
            LoadPlugin(null);
            var dataset = CreateDataset();
            var header = new XRaySpectrum { ChannelEnergyKeV = 0.01, MnFWHMKeV = 0.13 };
            var scanMap = Task.FromResult(new ScanMap());

            // WriteTile writes a file, so handing its path to the processor as the workspace
            // folder makes database initialization fail.
            var notAFolder = WriteTile();
            using (var processor = new XRayProcessor(dataset.Parameters, notAFolder, Tile(notAFolder), header, null, scanMap) { DisposeTimeOutThreshold = TimeSpan.FromSeconds(5) })
            {
                processor.StartProcessing();
                // WaitForProcessingEnd gives back the failure as an exception object instead of
                // throwing it, so its message can be checked.
                StringAssert.Contains("Unable to initialize database", processor.WaitForProcessingEnd().Message);
            }

            // This time the workspace is valid but the tile image does not exist, which surfaces
            // as a generic processing error.
            using (var processor = new XRayProcessor(dataset.Parameters, Workspace, Tile(Path.Combine(Workspace, "missing.tif")), header, null, scanMap))
            {
                processor.StartProcessing();
                StringAssert.Contains("Unknown error during processing", processor.WaitForProcessingEnd().Message);
            }
            // Both processors have been disposed at this point, so the X-ray file must open again.
            using (var xrays = new QemScan.SampleMeasurement.XrayIO())
            {
                Assert.IsTrue(xrays.OpenAndAppendExistingFile(Path.Combine(Workspace, "XRayData.isdx"), false), "the X-ray file is closed");
            }
        }

        /// <summary>
        /// In centroid mode each grain of at least the grain size gets exactly one X-ray. The three
        /// grains cover 400 + 900 + 144 = 1444 pixels, and the speck covers one.
        /// </summary>
        [Test]
        public void Acquire_CentroidMode_OneXRayInsideEachGrainOfAtLeastTheGrainSize()
        {
            LoadPlugin("Si=0.47,O=0.53");
            var dataset = CreateDataset("Centroid (beta)", "Si");
            var grains = new[] { new Rectangle(10, 10, 20, 20), new Rectangle(60, 60, 30, 30), new Rectangle(100, 20, 12, 12) };
            var tile = WriteTile(grains.Concat(new[] { new Rectangle(50, 110, 1, 1) }).ToArray());

            dataset.Acquire(Tile(tile));

            var points = Query("select PositionX, PositionY from MeasuredPoints")
                .Select(p => new System.Drawing.Point(Convert.ToInt32(p[0]), Convert.ToInt32(p[1]))).ToList();
            Assert.AreEqual(3, points.Count, "the 1 px speck is below the 3 micron grain size");
            // Rectangle.Contains counts the points inside each grain, which also rules out a
            // second point landing in the same grain.
            foreach (var grain in grains) Assert.AreEqual(1, points.Count(grain.Contains), "one X-ray inside " + grain);
            // Centroid mode is stored in the tile set under a different name than the one the
            // parameter uses.
            Assert.AreEqual("PseudoPeak", Query("select MeasurementMode from TileSets")[0][0].ToString());
            var silicon = ReadElementImage(dataset, "Silicon");
            Assert.Greater(silicon.At<ushort>(75, 75), 0, "the grain's region is lit");
            // The lit area equals exactly 1444, so each point lights its whole grain and the speck
            // stays dark.
            Assert.AreEqual(grains.Sum(g => g.Width * g.Height), silicon.CountNonZero(), "and nothing else");
        }

        [Test]
        public void Stop_DuringAcquisition_EndsCanceledAndRollsBackTheTile()
        {
            LoadPlugin();
            var dataset = CreateDataset();
            // Stop is called from inside the progress handler, as soon as the description reports
            // 100.0%.
            dataset.AcquisitionReporter.DescriptionChanged += (s, e) =>
            {
                if (dataset.AcquisitionReporter.Description.EndsWith("100.0%")) dataset.Stop();
            };

            var result = dataset.Acquire(Tile(WriteTile(Grains)));

            // A canceled acquisition returns no results, adds no channels and rolls back the
            // tile's points.
            CollectionAssert.IsEmpty(result);
            CollectionAssert.IsEmpty(dataset.Results.ChannelList);
            Assert.AreEqual(0L, Query("select count(*) from MeasuredPoints")[0][0]);
            Assert.IsTrue(Log.Any(l => l.Contains("Acquisition canceled.")));
        }

        [Test, RequiresThread]   // as on the plug-in's X-ray processing thread, with no ambient transaction of earlier tests
        public void MeasurementDatabase_RollbackUndoesTheTilesPointsAndCloseKeepsThem()
        {
            LoadPlugin(null);
            var tileSet = Guid.NewGuid();
            // Both passes use the same workspace database and tile set, rollback first. If the
            // rolled-back pass had kept anything, the second pass's count of 1 would fail.
            foreach (var rollback in new[] { true, false })
            {
                var database = FenvazaServices.Get<IDatabaseService>().CreateDatabase(tileSet, Workspace);
                database.Initialize();
                database.CreateOrUpdateTileSetEntry(tileSet, new SystemConfiguration("Quanta FEG", "XFlash 6 Series", 15), 1, 0.125, 8000, 0.1, 1e-4, 0.008, "Grid");
                var point = MeasuredPoint.CreateNew(new System.Drawing.Point(0, 0), new System.Drawing.Point(4, 4), new Rectangle(0, 0, 8, 8), null, null, 0, 8, 9);
                database.SaveMeasuredPoints(new List<MeasuredPoint> { point }, new[] { new QuantifiedElement(point, 14, 1.0) });
                // Rollback comes before CloseAndSave, and closing afterwards must not write the
                // discarded rows.
                if (rollback) database.Rollback();
                database.CloseAndSave();
                database.Dispose();

                // Query opens its own SQLite connection, so the counts reflect what the database
                // left on disk after Dispose.
                Assert.AreEqual(rollback ? 0L : 1L, Query("select count(*) from MeasuredPoints")[0][0]);
                Assert.AreEqual(rollback ? 0L : 1L, Query("select count(*) from QuantifiedElements")[0][0]);
            }
        }

        [Test]
        public void Reset_DeletesTheWorkspaceAndClearsTheResults()
        {
            LoadPlugin();
            var dataset = CreateDataset();
            // A single 8 x 8 grain gives one grid point, which is enough to create channels and
            // images.
            dataset.Acquire(Tile(WriteTile(new Rectangle(16, 16, 8, 8))));
            Assert.IsNotEmpty(dataset.Results.ChannelList);

            dataset.Reset();

            // TearDown checks whether Workspace still exists before deleting it, so Reset removing
            // it is fine.
            Assert.IsFalse(Directory.Exists(Workspace));
            CollectionAssert.IsEmpty(dataset.Results.ChannelList);
            CollectionAssert.IsEmpty(dataset.Results.ImageResults);
        }

        [TestCase("Phenom", 15000, "Mineralogy acquisitions are not supported on the Phenom")]
        [TestCase("Mobile SEM", 15000, "supported on the Mobile SEM, but not with the XFlash 6 Series detector")]
        [TestCase("Quanta FEG", 30000, "do not support a high voltage of 30kV. It must be 15kV, 20kV, or 25kV")]
        public void Acquire_UnsupportedSystemDetectorOrVoltage_FailsWithThePluginsMessage(string system, double voltage, string message)
        {
            LoadPlugin(null);
            var dataset = CreateDataset();
            dataset.Parameters.SystemType.Value = system;
            dataset.Parameters.BseHighVoltage.Value = voltage;

            // The check fails before any tile is processed, and it throws exactly
            // InvalidOperationException.
            var error = Assert.Throws<InvalidOperationException>(() => dataset.Acquire(Tile(WriteTile(Grains))));
            StringAssert.Contains(message, error.Message);
        }

        [Test]
        public void CentroidScanMap_SegmentationRules()
        {
            LoadPlugin(null);
            using (var bitmap = new Bitmap(WriteTile(
                new Rectangle(10, 10, 6, 6), new Rectangle(16, 16, 6, 6),                               // touching at a corner: one grain
                new Rectangle(60, 60, 30, 6), new Rectangle(60, 84, 30, 6), new Rectangle(60, 60, 6, 30), // a C: centroid outside it
                new Rectangle(110, 110, 1, 1))))                                                         // below the grain size
            {
                // At 1 px per micron, the 3 micron grain size and the 8 micron spacing translate
                // directly into tile pixels.
                var settings = new ScanMapSettings
                {
                    ScanMode = ScanMode.Centroid, BackgroundBse = 0.5, PixelsPerMicron = 1, GrainSizeInMicrons = 3,
                    XRaySpacingInMicrometers = 8, Resolution = bitmap.Size
                };
                // The temp folder's .tif files are counted before segmentation, so any copy the
                // service leaves there would raise the count.
                var tempImages = Directory.GetFiles(Path.GetTempPath(), "*.tif");
                var scanMap = new ScanMapService(FenvazaServices.Get<IConfigurationService>()).GetScanMap(bitmap, settings, default(System.Threading.CancellationToken));
                Assert.AreEqual(tempImages.Length, Directory.GetFiles(Path.GetTempPath(), "*.tif").Length, "the segmentation's copy of the tile is deleted");

                // The corner pair forms one location and the C forms another, while the speck
                // yields none.
                Assert.AreEqual(2, scanMap.Locations.Count);
                foreach (var location in scanMap.Locations)
                {
                    var p = location.XRayCoordinate;
                    Assert.IsTrue(location.RepresentedRegion.Contains(p));
                    // Gray 200 is the grain fill and gray 15 is the background. For the C, this
                    // shows that the point was moved off the centroid, which lies in the gap.
                    Assert.AreEqual(200, bitmap.GetPixel(p.X, p.Y).R, "the acquisition point lies on the grain");
                }
            }
        }

        /// <summary>
        /// Finds the channel by its full element name and its single image result; Single throws if
        /// there is none or more than one. Unchanged keeps the 16-bit depth that a default ImRead
        /// would convert away.
        /// </summary>
        private static Mat ReadElementImage(Dataset dataset, string element)
        {
            var channel = dataset.Results.Channels.Single(c => c.Name == element);
            var image = dataset.Results.ImageResults.Single(r => r.ChannelId == channel.Id);
            var mat = Cv2.ImRead(image.ImagePath, ImreadModes.Unchanged);
            Assert.AreEqual(MatType.CV_16UC1, mat.Type(), "16-bit element image");
            return mat;
        }
    }
}
