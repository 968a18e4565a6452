using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BrukerDevice;
using Fenvaza.Bruker.Common;
using Fenvaza.Bruker.FenvazaModel.DatasetModel;
using Fenvaza.Bruker.Services;
using Fenvaza.Bruker.Services.AcquisitionService.Acquisition;
using Fenvaza.Bruker.Services.AcquisitionService.Types;
using Fenvaza.Bruker.Services.ConfigurationService;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.Database;
using NUnit.Framework;
using Classification = Fenvaza.Bruker.Services.AcquisitionService.Types.LongCountEdsProcessor.SpectraClassification;

namespace Fenvaza.Bruker.Tests
{
    [TestFixture]
    public class LongCountTests : PluginTestBase
    {
        private const string Zircon = "Zr=0.4976,Si=0.1532,O=0.3492";
        private const string Quartz = "Si=0.4674,O=0.5326";
        private const string Electrum = "Au=0.8,Ag=0.2";
        private const string Recipe = "Heavy Minerals";

        /// <summary>
        /// Zircon is a long-count mineral under the recipe and quartz is not. The check looks both
        /// at the progress text and at each point's flag, live time and summed spectrum.
        /// </summary>
        [TestCase(Zircon, true)]
        [TestCase(Quartz, false)]
        public void Acquire_WithRecipe_LongCountsOnlyTheLongAcquisitionMineral(string sample, bool longCount)
        {
            LoadPlugin(sample);
            var dataset = CreateDataset("Grid", "Zr", "Si", "O");
            dataset.Parameters.ProcessingRecipe.Value = Recipe;
            // This sets 0.05 s, so every point's base live time is 50 ms.
            dataset.Parameters.DwellTime.Value = 0.05;
            var progress = new List<string>();
            dataset.AcquisitionReporter.DescriptionChanged += (s, e) => { lock (progress) progress.Add(dataset.AcquisitionReporter.Description); };

            dataset.Acquire(Tile(WriteTile(new Rectangle(16, 16, 16, 16))));

            // The pattern requires a number after the label, so the line counts only when long
            // counting actually ran; the joined progress is the failure message.
            Assert.AreEqual(longCount, progress.Any(p => Regex.IsMatch(p, @"^Long Count X-Rays:\s+\d")), string.Join(" | ", progress));
            var points = Query("select IsLongAcquisition, LiveTime, SpectrumId from MeasuredPoints");
            // A 16 px grain at 8 px spacing gives 2 x 2 points.
            Assert.AreEqual(4, points.Count, "2 x 2 points on the 16 micron grain");
            using (var xrays = new QemScan.SampleMeasurement.XrayIO())
            {
                Assert.IsTrue(xrays.OpenAndAppendExistingFile(Path.Combine(Workspace, "XRayData.isdx"), false));
                Assert.AreEqual(4, xrays.SpectraCount, "one (summed) spectrum per point");
                foreach (var point in points)
                {
                    // SpectrumId indexes the spectrum in the X-ray file, and summing its channels
                    // gives the total counts.
                    var counts = xrays.ReadSpectrum(Convert.ToInt64(point[2])).Sum();
                    Assert.AreEqual(longCount ? 1L : 0L, point[0]);
                    if (longCount)
                    {
                        // For a long-counted point, the LiveTime column exceeds the base 50 ms.
                        Assert.Greater(Convert.ToDouble(point[1]), 50, "the long count's live time is added to the 50 ms dwell");
                        Assert.GreaterOrEqual(counts, 25000, "Zircon's own target, summed over both spectra");
                    }
                    else
                    {
                        Assert.AreEqual(50, Convert.ToDouble(point[1]), 0.5);
                        // A standard point stays below the recipe's global target of 20000 counts.
                        Assert.Less(counts, 20000);
                    }
                }
            }
        }

        [Test]
        public void Acquire_RecipeMissingFromTheMreData_FailsWithThePluginsMessage()
        {
            LoadPlugin(Zircon);
            var dataset = CreateDataset();
            dataset.Parameters.ProcessingRecipe.Value = "Gold Rush";

            // NUnit requires exactly Exception here, not a subclass.
            var error = Assert.Throws<Exception>(() => dataset.Acquire(Tile(WriteTile(new Rectangle(16, 16, 16, 16)))));
            StringAssert.Contains("processing recipe Gold Rush doesnt exist in the local MRE database", error.Message);

            dataset.Parameters.ProcessingRecipe.Value = "none";
            dataset.Acquire(Tile(WriteTile(new Rectangle(16, 16, 16, 16))));
            // Four points means the failed attempt left no rows of its own.
            Assert.AreEqual(4L, Query("select count(*) from MeasuredPoints")[0][0], "a new try measures only its own tile");
        }

        /// <summary>The judge of the recipe, built by the plug-in's factory, classifies the first spectrum of each point.</summary>
        [TestCase(Zircon, 10, Classification.LongCount, 25000, TestName = "{m}(Zircon, target of its rule)")]
        [TestCase(Zircon, 220, Classification.LongCount, 25000, TestName = "{m}(Zircon above the recipe target but below its own)")]
        [TestCase(Zircon, 400, Classification.LongCountButAlreadySatisfiesPhotonCountRequirement, 25000, TestName = "{m}(Zircon already above its target)")]
        [TestCase(Electrum, 10, Classification.LongCount, 20000, TestName = "{m}(Electrum, global target of the recipe)")]
        [TestCase(Electrum, 300, Classification.LongCountButAlreadySatisfiesPhotonCountRequirement, 20000, TestName = "{m}(Electrum already above the global target)")]
        [TestCase(Quartz, 10, Classification.Standard, 20000, TestName = "{m}(Quartz, no long count)")]
        public void IdentifyLongCountSpectra_ClassifiesByMineralAndPhotonTarget(string sample, int liveTimeMs, Classification expected, int target)
        {
            LoadPlugin(null);
            var parameters = ((Dataset)Plugin.CreateDataset(Workspace)).Parameters;
            parameters.ProcessingRecipe.Value = Recipe;
            var configuration = new SystemConfiguration("Quanta FEG", FenvazaServices.Get<IConfigurationService>().BrukerDetectorType, 15);
            var spectra = new MeasuredSpectrumFactory(configuration, Spectrometer.ChannelEnergyKeV, Spectrometer.ZeroChannel, 0, Spectrometer.MnFWHMKeV);
            using (var processor = new LongCountEdsProcessor(spectra, parameters.DwellTime))
            {
                processor.StartCreatingLongCountDetection(parameters, FenvazaServices.Get<IMineralReferenceDbContextFactory>(),
                    FenvazaServices.Get<ILongCountMineralJudgeFactory>(), new SystemCalibration(Spectrometer.MnFWHMKeV, 1.0), configuration);
                // Seeding Random with the live time makes each case's spectrum the same on every
                // run.
                var spectrum = new Spectrometer(new SampleComposition(sample)).Measure(liveTimeMs, new Random(liveTimeMs));
                var location = new XRayLocation(new Point(8, 8), new Rectangle(4, 4, 8, 8), null);

                var result = processor.IdentifyLongCountSpectra(new[] { new CollectedXRay(spectrum, location) });

                var info = result[expected].Single();
                Assert.AreEqual(target, info.MinimumPhotonCountTarget);
                // The classified spectrum keeps all the counts of the measured one.
                Assert.AreEqual(spectrum.ChannelData.Sum(), info.SpectrumAndLocation.Spectrum.TotalCounts);
                Assert.AreEqual(1, result.Values.Sum(v => v.Count), "one class per spectrum");
            }
        }

        /// <summary>
        /// The cases fit spent time x target / photons, capped at 10 s: 10 ms x 25000 / 1000 = 250
        /// ms, and 1000 ms x 25 = 25000 ms becomes 10000 ms. The result is zero once photons reach
        /// the target, and also when there are no photons or no time was spent.
        /// </summary>
        [TestCase(30000, 25000, 10, 0, TestName = "{m}(target already met)")]
        [TestCase(25000, 25000, 10, 0, TestName = "{m}(target just met)")]
        [TestCase(0, 25000, 10, 0, TestName = "{m}(no photons)")]
        [TestCase(1000, 25000, 0, 0, TestName = "{m}(no time spent)")]
        [TestCase(1000, 25000, 10, 250, TestName = "{m}(time over the fraction of the target)")]
        [TestCase(1000, 25000, 1000, 10000, TestName = "{m}(capped at 10 s)")]
        public void DwellCalculator_TimeToReachTheTarget(long photons, long target, int spentMs, int expectedMs)
        {
            var dwell = new LongAcquisitionDwellCalculator().CalculateLongAcquistionDwellTime(photons, target, TimeSpan.FromMilliseconds(spentMs));

            Assert.AreEqual(expectedMs, dwell.TotalMilliseconds, 1e-6);
        }

        /// <param name="remainingMs">each point's remaining dwell time</param>
        /// <param name="expected">the batch's dwell time, then its points' remaining times</param>
        [TestCase("100 100 200 200 200", 2, 1000, "100: 100 100", TestName = "{m}(the shortest time with a full batch)")]
        [TestCase("100 200 200 300", 10, 1000, "200: 100 200 200", TestName = "{m}(largest group, shorter times within the overhead, none longer)")]
        [TestCase("100 200 200", 10, 50, "200: 200 200", TestName = "{m}(shorter times beyond the overhead stay out)")]
        [TestCase("100 300", 10, 1000, "300: 100 300", TestName = "{m}(a tie takes the longer time)")]
        [TestCase("100 200 200 200", 2, 1000, "200: 200 200", TestName = "{m}(at most the batch size)")]
        [TestCase("0 0", 5, 1000, "1: 0 0", TestName = "{m}(at least the 1 ms of the hardware)")]
        [TestCase("", 5, 1000, null, TestName = "{m}(nothing left)")]
        public void BatchCalculator_FindNextBatch(string remainingMs, int maxBatchSize, int overheadMs, string expected)
        {
            // Each point gets its position as XrayIndex, and an empty string yields no points at
            // all.
            var points = remainingMs.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select((ms, i) => new LongAcquisitionPoint(new LongCountPoint { XrayIndex = i }, TimeSpan.FromMilliseconds(int.Parse(ms))))
                .ToList();

            // Here 1 ms is the smallest dwell time, which is why two points with 0 ms left get a 1
            // ms batch. As one case shows, with "100 200 200 300", a batch size of 10 and 1000 ms
            // overhead, the largest group at 200 ms is chosen. The 100 ms point joins because it
            // is within the overhead, and the 300 ms point stays out.
            var batch = new LongAcquisitionBatchCalculator().FindNextBatch(points, TimeSpan.FromMilliseconds(overheadMs), TimeSpan.FromMilliseconds(1), maxBatchSize);

            // This formats the batch as "dwell: remaining times" with the times sorted, so the
            // comparison does not depend on the order points were added. A null batch stays null.
            var found = batch == null ? null : batch.DwellTimePerSpectrum.TotalMilliseconds + ": " +
                string.Join(" ", batch.LongAcquistionPoints.Select(p => p.CalculatedRemainingDwellTime.TotalMilliseconds).OrderBy(ms => ms));
            Assert.AreEqual(expected, found);
        }
    }
}
