/*
 * Decides which measured spectra need a longer count, and keeps what is needed to add the extra
 * counts later. StartCreatingLongCountDetection or CreateLongCountAnalyser builds a judge on a
 * background task. IdentifyLongCountSpectra waits for that judge, sorts a batch in parallel into
 * standard, long-count and already-satisfied spectra, and then restores the input order.
 * QueueUpLongCountSpectraForAdditionalAcquisition stores each long-count spectrum in a file cache,
 * records a LongCountPoint under the cache id, and maps the point's coordinate to that id.
 * AddLongCountSpectraToPreviousShortCountSpectra uses that map to fetch the cached spectrum and
 * add it to the newly acquired one, so queuing must come before merging.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Fenvaza.Bruker.Common;
using Fenvaza.Bruker.Common.XRayProcessing;
using Fenvaza.Bruker.Services.AcquisitionService.Acquisition;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;
using Nano.Utils.Common.Collections;
using Nano.Utils.Common.System;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.Database;
using Fei.Applications.NanoMineral.Database.Fluent;
using Fenvaza.Interface.Dataset.Parameters;

namespace Fenvaza.Bruker.Services.AcquisitionService.Types
{
    public sealed class LongCountEdsProcessor : IDisposable
    {
        /// <summary>
        /// Points awaiting extra acquisition, keyed by the cache id of their stored spectrum, and
        /// filled by QueueUpLongCountSpectraForAdditionalAcquisition.
        /// </summary>
        private readonly ConcurrentDictionary<int, LongCountPoint>
            longCountPointsToBeAcquired = new ConcurrentDictionary<int, LongCountPoint>();

        /// <summary>
        /// Holds the short-count spectra until the long-count part arrives; it is created in the
        /// constructor and disposed in Dispose.
        /// </summary>
        private readonly IXrayCache longCountXrayCache;

        private readonly IMeasuredSpectrumFactory meauredSpectrumFactory;
        /// <summary>
        /// Maps a coordinate to its cache id, and is the only link from a newly acquired spectrum
        /// back to its stored short-count spectrum.
        /// </summary>
        private readonly Dictionary<Point, int> measuredPointLocationToId = new Dictionary<Point, int>();
        /// <summary>
        /// Stays null until a judge factory is started, and AreLongCountMineralsPresent treats null
        /// as no long-count minerals.
        /// </summary>
        private Task judgeDreddCreationTask;

        /// <summary>
        /// Assigned on the background task; IdentifyLongCountSpectra reads it only after
        /// AreLongCountMineralsPresent has waited on that task.
        /// </summary>
        private ILongCountMineralJudge judgeDredd;
        /// <summary>
        /// Accumulates summed per-spectrum judging time across calls to IdentifyLongCountSpectra.
        /// </summary>
        private TimeSpan longCountMineralCheckTime = TimeSpan.Zero;

        public TimeSpan LongCountMineralCheckTime => longCountMineralCheckTime;

        public ConcurrentDictionary<int, LongCountPoint> LongCountPointsToBeAcquired =>
            longCountPointsToBeAcquired;

        /// <summary>
        /// Dwell of the first, short acquisition; its Value is read as seconds when a point is
        /// queued.
        /// </summary>
        private readonly IDwellTime shortCountDwellTime;

        /// <summary>
        /// Standard needs no more acquisition and LongCount needs more. The third value marks a
        /// long-count point whose counts already exceed the target.
        /// </summary>
        public enum  SpectraClassification
        {
            Standard,
            LongCount,
            LongCountButAlreadySatisfiesPhotonCountRequirement
        }
        

        public LongCountEdsProcessor(IMeasuredSpectrumFactory meauredSpectrumFactory, IDwellTime shortCountDwellTime)
        {
            this.meauredSpectrumFactory = meauredSpectrumFactory;
            this.shortCountDwellTime = shortCountDwellTime;
            longCountXrayCache = new XrayFileCache();
        }

        public void StartCreatingLongCountDetection(
            IDataSetParameters dataSetParameters,
            IMineralReferenceDbContextFactory mreDbFactory,
            ILongCountMineralJudgeFactory longCountMineralJudgeFactory,
            IEdsSystemCalibration currentSystemCalibration,
            ISemConfiguration currentSystemConfiguration)
        {
            // Captures the arguments now so the judge can be built later on the background task.
            Func<ILongCountMineralJudge> factory = () =>
                longCountMineralJudgeFactory.Create(dataSetParameters, mreDbFactory, currentSystemConfiguration,
                    currentSystemCalibration);
            CreateLongCountAnalyser(factory);
        }

        public void CreateLongCountAnalyser(Func<ILongCountMineralJudge> factory)
        {
            // Replaces any earlier creation task; an exception thrown by the factory surfaces only
            // when the task is waited on.
            judgeDreddCreationTask = Task.Run(() => { judgeDredd = factory(); });
        }

        public IReadOnlyDictionary<SpectraClassification, IReadOnlyCollection<SpectraClassificationInfo>> IdentifyLongCountSpectra(
            IReadOnlyList<CollectedXRay> batchSpectra)
        {
            // All three keys exist up front, so the parallel loop only reads the dictionary and
            // adds to the concurrent bags. It also means every classification appears in the
            // result, even when empty.
            var spectra =
                new Dictionary<SpectraClassification, ConcurrentBag<SpectraClassificationInfo>>()
                {
                    { SpectraClassification.Standard, new ConcurrentBag<SpectraClassificationInfo>() },
                    { SpectraClassification.LongCount, new ConcurrentBag<SpectraClassificationInfo>() },
                    { SpectraClassification.LongCountButAlreadySatisfiesPhotonCountRequirement, new ConcurrentBag<SpectraClassificationInfo>() }
                };

            // Without a judge, or with no long-count minerals defined, each spectrum is Standard
            // and tagged with its batch index.
            if (!AreLongCountMineralsPresent())
            {
                batchSpectra.ForEachWithIndex((spectrum, index) =>
                {
                    var spectrumWithLocation = SpectrumAndLocation.CreateSpectrumWithLocation(spectrum, meauredSpectrumFactory);
                    spectra[SpectraClassification.Standard].Add(new SpectraClassificationInfo(index, spectrumWithLocation));
                });

                return SortSpectraIntoOriginalOrder(spectra);
            }

            // This total is shared across threads, so it is updated through
            // InterlockedExtensions.Add.
            var processingTimeMilliseconds = 0d;
            var maxDegreeOfParallelism = Environment.ProcessorCount;

            Parallel.For(0, batchSpectra.Count,
                new ParallelOptions() { MaxDegreeOfParallelism = maxDegreeOfParallelism },
                i =>
                {
                    var startTime = DateTime.Now;

                    var spectrumWithLocation = SpectrumAndLocation.CreateSpectrumWithLocation(batchSpectra[i], meauredSpectrumFactory);
                    SpectraClassification classification;
                    int minimumPhotonCountTarget;

                    // The judge supplies the photon target through the out value, and that value
                    // is stored even for Standard spectra.
                    if (judgeDredd.ShouldPerformLongCountAtMeasuredPoint(spectrumWithLocation.Spectrum, out minimumPhotonCountTarget))
                    {
                        // The test is strictly greater than: a spectrum at exactly the target,
                        // e.g. 5000 counts against 5000, is still LongCount.
                        if (spectrumWithLocation.Spectrum.TotalCounts > minimumPhotonCountTarget)
                        {
                            // Exotic case. The point spectrum already has reached the needed photon count target, so we don't need to process it any further
                            classification = SpectraClassification.LongCountButAlreadySatisfiesPhotonCountRequirement;
                        }
                        else
                        {
                            // This point needs further acquisition.
                            classification = SpectraClassification.LongCount;
                        }
                    }
                    else
                    {
                        classification = SpectraClassification.Standard;
                    }

                    spectra[classification].Add(
                        new SpectraClassificationInfo(i, spectrumWithLocation, minimumPhotonCountTarget));

                    var endTime = DateTime.Now;
                    var elapsedTime = endTime.Subtract(startTime);

                    // Adds each spectrum's own elapsed time, so the total is summed work rather
                    // than wall time: four 10 ms spectra on four threads add 40 ms.
                    InterlockedExtensions.Add(ref processingTimeMilliseconds, elapsedTime.TotalMilliseconds);
                });

            var result = SortSpectraIntoOriginalOrder(spectra);

            longCountMineralCheckTime = longCountMineralCheckTime.Add(TimeSpan.FromMilliseconds(processingTimeMilliseconds));
                
            return result;
        }

        /// <summary>
        /// ConcurrentBag keeps no order, so each list is sorted again by the spectrum's index in
        /// the input batch.
        /// </summary>
        private static IReadOnlyDictionary<SpectraClassification, IReadOnlyCollection<SpectraClassificationInfo>> SortSpectraIntoOriginalOrder(
            IDictionary<SpectraClassification, ConcurrentBag<SpectraClassificationInfo>> source)
        {
            var result = new Dictionary<SpectraClassification, IReadOnlyCollection<SpectraClassificationInfo>>();

            foreach (var kvp in source)
            {
                // this is to preserve the original order of the spectra in the batchSpectra, as we may have thrown it out of order with the parallel loop
                result[kvp.Key] = kvp.Value.OrderBy(i => i.SpectraProcessingIndex).ToList();
            }

            return result;
        }

        /// <summary>
        /// Blocks until the judge exists; Wait rethrows a creation failure wrapped in an
        /// AggregateException.
        /// </summary>
        public bool AreLongCountMineralsPresent()
        {
            if (judgeDreddCreationTask == null)
            {
                return false;
            }

            judgeDreddCreationTask.Wait();
            if (!judgeDredd.AnyLongCountMineralDefined)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// For each newly acquired spectrum, looks up the cache id by coordinate, reads the stored
        /// short-count spectrum, and adds its counts and times. A coordinate that was never queued
        /// makes the lookup throw. Results follow the batch's order.
        /// </summary>
        public List<ISpectrumAndLocation> AddLongCountSpectraToPreviousShortCountSpectra(ProcessingBatch processingBatch)
        {
            var resultSpectra = new List<ISpectrumAndLocation>(processingBatch.Count);

            foreach (var xraySpectrum in processingBatch.SpectraWithXrayLocation)
            {
                var location = xraySpectrum.XRayLocation.XRayCoordinate;

                var spectrumLocation = SpectrumAndLocation.CreateSpectrumWithLocation(xraySpectrum, meauredSpectrumFactory);
                var cacheId = measuredPointLocationToId[location];

                var previousSpectrum = longCountXrayCache.RetrievePreviousSpectrum(cacheId);

                spectrumLocation.AddSpectrumCounts(previousSpectrum, meauredSpectrumFactory);

                resultSpectra.Add(spectrumLocation);
            }

            return resultSpectra;
        }

        /// <summary>
        /// One result entry per spectrum: its index in the input batch, the converted spectrum, and
        /// the photon target, which defaults to 0 on the path without a judge.
        /// </summary>
        public struct SpectraClassificationInfo
        {
            public int SpectraProcessingIndex { get; }

            public ISpectrumAndLocation SpectrumAndLocation { get; }

            public int MinimumPhotonCountTarget { get; }

            public SpectraClassificationInfo(int spectraProcessingIndex, ISpectrumAndLocation spectrumAndLocation, int minimumPhotonCountTarget = 0 )
            {
                SpectraProcessingIndex = spectraProcessingIndex;
                SpectrumAndLocation = spectrumAndLocation;
                MinimumPhotonCountTarget = minimumPhotonCountTarget;
            }
        }

        /// <summary>
        /// Returns how long queuing took, and returns zero at once for null or empty input.
        /// </summary>
        public TimeSpan QueueUpLongCountSpectraForAdditionalAcquisition(
            IReadOnlyCollection<SpectraClassificationInfo> longCountSpectraInfo)
        {
            var startTime = DateTime.Now;

            if (longCountSpectraInfo == null || !longCountSpectraInfo.Any())
            {
                return TimeSpan.Zero;
            }

            var log = $"Found {longCountSpectraInfo.Count} more locations to perform long count acquisition at:";
            
            foreach (var spectrumInfo in longCountSpectraInfo)
            {
                var spectrumAndLocation = spectrumInfo.SpectrumAndLocation;

                var location = spectrumAndLocation.Location.XRayCoordinate;

                // The cache assigns the id that keys both the point dictionary and the coordinate
                // map.
                var cachedSpectrumId = longCountXrayCache.AppendSpectrum(spectrumAndLocation.Spectrum);
                // The point starts with the short-count spectrum's counts and that acquisition's
                // dwell, converted from seconds.
                var longCountPoint = new LongCountPoint()
                {
                    XrayIndex = cachedSpectrumId,
                    TotalCounts = spectrumAndLocation.Spectrum.TotalCounts,
                    TotalDwellTime = TimeSpan.FromSeconds(shortCountDwellTime.Value),
                    Location = spectrumAndLocation.Location,
                    TargetPhotonCount = spectrumInfo.MinimumPhotonCountTarget
                };
                
                // A repeated id replaces the earlier point.
                longCountPointsToBeAcquired.AddOrUpdate(cachedSpectrumId, longCountPoint, (a, b) => { return longCountPoint; });

                // Dictionary.Add throws if the same coordinate is queued twice, because it does
                // not overwrite.
                measuredPointLocationToId.Add(location, cachedSpectrumId);

                log += $"\n({location.X}, {location.Y})";
            }

            Log.Info(log);

            var endTime = DateTime.Now;
            var elapsedTime = endTime - startTime;

            return elapsedTime;
        }

        public void Dispose()
        {
            // Lets any pending judge creation finish before the cache is disposed.
            judgeDreddCreationTask?.Wait();
            longCountXrayCache.Dispose();
        }
    }
}
