/*
 * Acquires X-ray spectra for one dataset tile and turns them into element images. A scan map is
 * built on a background task from the first input image, and it pushes X-ray locations into a
 * queue through an event. The acquisition loop drains that queue in batches, measures each batch
 * on the spectrometer and hands the spectra to an X-ray processor. Once the scan map is done and
 * the queue is empty, a second loop may re-measure points picked by the processor's long count
 * manager with longer dwells. Timers and events recompute progress, ETA and dwell-time figures
 * from counters shared with these loops. The processor's results then feed image creation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Fenvaza.Bruker.Common;
using Fenvaza.Bruker.FenvazaModel.DatasetModel;
using Fenvaza.Bruker.FenvazaModel.DatasetModel.Parameters;
using Fenvaza.Bruker.Services.AcquisitionService.Acquisition;
using Fenvaza.Bruker.Services.AcquisitionService.Types;
using Fenvaza.Bruker.Services.ConfigurationService;
using Fenvaza.Bruker.Services.ImageCreationService;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.PerformanceLoggingService;
using Fenvaza.Bruker.Services.ReliableBrukerService;
using Fenvaza.Bruker.Services.ScanMapService;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using Fei.Applications.NanoMineral.Database;
using Fei.Applications.NanoMineral.Utils.FileLoading;
using Fenvaza.Interface.Dataset;
using Fenvaza.Interface.Dataset.AcquisitionReporter;
using Fenvaza.Interface.Dataset.Parameters;
using BrukerService.Interface.Types;
using AcquisitionState = Fenvaza.Interface.Dataset.AcquisitionReporter.AcquisitionState;
using Timer = System.Timers.Timer;

namespace Fenvaza.Bruker.Services.AcquisitionService
{
    /// <summary>
    /// Keeps per-run state in instance fields, so each Acquire call resets them before use, and a
    /// single instance handles one acquisition at a time.
    /// </summary>
    public class AcquisitionService : IAcquisitionService
    {
        /// <summary>
        /// Filled by the scan map event handler on the generating task's side and drained by the
        /// acquisition loop, so producer and consumer run on different threads.
        /// </summary>
        private readonly ConcurrentQueue<XRayLocation> xRayQueue = new ConcurrentQueue<XRayLocation>();
        /// <summary>
        /// Acquisition loops stop only once this task has ended; it is also passed to the X-ray
        /// processor.
        /// </summary>
        private Task<ScanMap> scanMaskTask;
        private IDataSetParameters dataSetParameters;
        private Dataset dataset;

        /// <summary>
        /// Count of base-pass locations measured so far; it is raised only after a batch's overhead
        /// estimate has been updated, so that estimate sees the previous total.
        /// </summary>
        private int acquiredXRays;
        private int acquiredLongCountXRays;
        private DateTime acquisitionStart;
        /// <summary>
        /// Sum of time spent inside hardware batch calls; comparing it with wall time since
        /// acquisitionStart gives toolUlitization.
        /// </summary>
        private TimeSpan trueAcquisitionTime;
        private Timer updateProgressTimer;
        /// <summary>
        /// Set while a batch is being measured and null between batches, so progress updates can
        /// add the time elapsed in the running batch.
        /// </summary>
        private DateTime? batchStartTime;
        private int currentBatchSize;

        private bool isLongCountAcquisitionRunning;
        private int currentLongCountBatchSize;
        private Timer logTimer;

        /// <summary>
        /// Fraction of wall time the hardware has been busy measuring, from 0 upward, starting at 1
        /// for each run.
        /// </summary>
        private double toolUlitization;
        /// <summary>
        /// Dwell used for the batch in progress, in seconds: the dataset dwell, lengthened while
        /// the scan map is still generating, or the long count dwell during the second pass.
        /// </summary>
        private double dwellTimeInSeconds;
        /// <summary>
        /// Running weighted mean of dwell time over measured batch time per location; used to turn
        /// elapsed time in a batch into an estimated number of finished locations.
        /// </summary>
        private double acqusitionOverhead;
        private double longCountAcqusitionOverhead;
        private double estimatedXRaysAcquiredFromCurrentBatch;
        private double estimatedLongCountXRaysAcquiredFromCurrentBatch;

        /// <summary>
        /// Mean locations per batch, for logging only.
        /// </summary>
        private double averageBatchSize;
        private int batchCounter;
        /// <summary>
        /// Spectrum header taken once from a single short measurement and reused for every
        /// processing batch of later runs on this instance.
        /// </summary>
        private XRaySpectrum cachedXRayHeaderInfo;
        /// <summary>
        /// Count of locations received from the scan map; compared with the scan map's estimate and
        /// the acquired count at the end of a run.
        /// </summary>
        private int xRayQueueCounter;

        private IReliableBrukerService reliableBrukerService
        {
            get { return FenvazaServices.Get<IReliableBrukerService>(); }
        }
        private IScanMapsService scanMapsService
        {
            get { return FenvazaServices.Get<IScanMapsService>(); }
        }
        private IPerformanceLoggingService PerformanceLoggingService
        {
            get { return FenvazaServices.Get<IPerformanceLoggingService>(); }
        }
        private IConfigurationService configurationService
        {
            get { return FenvazaServices.Get<IConfigurationService>(); }
        }
        private IImageCreationService imageCreationService
        {
            get { return FenvazaServices.Get<IImageCreationService>(); }
        }

        /// <summary>
        /// Picks which pending long count points go into the next batch, given hardware overheads
        /// and the batch size limit.
        /// </summary>
        private ILongAcquisitionBatchCalculator longAcquisitionBatchCalculator = new LongAcquisitionBatchCalculator();
        /// <summary>
        /// Created only in PrepareForLongAcquisitions when the dataset has a processing recipe set.
        /// </summary>
        private ILongAcquisitionDwellCalculator longAcquistionDwellCalculator;
        private IMineralReferenceDbContextFactory mineralReferenceDbContextFactory { get { return FenvazaServices.Get<IMineralReferenceDbContextFactory>(); } }

        private IXRayProcessor xRayProcessor;
        /// <summary>
        /// Largest allowed rise, in degrees, of detector temperature above the value read when the
        /// header spectrum was taken.
        /// </summary>
        private const int DetectorTempShift = 3;
        private double detectorStartTemp;
        /// <summary>
        /// WaitForDetectorTemperatureInRange polls this often and gives up after the maximum wait
        /// below.
        /// </summary>
        private readonly TimeSpan DetectorPollInterval = TimeSpan.FromMilliseconds(500);
        private readonly TimeSpan DetectorMaxWaitTime = TimeSpan.FromMinutes(5);

        /// <summary>
        /// True when a processing recipe is set and is not empty or, in any letter case, "none".
        /// </summary>
        private bool isLongAcquisitionDataset
        {
            get
            {
                return dataSetParameters.ProcessingRecipe.IsAvailable
                       && !string.IsNullOrEmpty(dataSetParameters.ProcessingRecipe.Value)
                       && dataSetParameters.ProcessingRecipe.Value.ToLower() != "none";
            }
        }

        /// <summary>
        /// Returns the same field as the base-pass dwell, so its value depends on which loop last
        /// set it.
        /// </summary>
        public double LongCountDwellTime
        {
            get
            {
                return dwellTimeInSeconds;
            }
        }

        /// <summary>
        /// True once the scan map task has ended by any route, including failure or cancellation.
        /// </summary>
        private bool ScanMapGenerationFinished
        {
            get
            {
                return scanMaskTask.IsCompleted || scanMaskTask.IsFaulted || scanMaskTask.IsCanceled;
            }
        }

        /// <summary>
        /// Progress is refreshed whenever the estimated X-ray count changes or the hardware service
        /// starts or stops retrying; these handlers stay attached for the life of the instance.
        /// </summary>
        public AcquisitionService()
        {
            scanMapsService.EstimatedXRayCountChanged += ScanMapsService_EstimatedXRayCountChanged;
            reliableBrukerService.IsRetryingChanged += ReliableBrukerService_IsRetryingChanged;
        }

        /// <summary>
        /// Runs a full tile acquisition on the calling thread and blocks until spectra are
        /// processed and images exist. Order matters: state is reset first, the scan map task
        /// starts before hardware preparation so map generation overlaps it, and the processor is
        /// built only after the header spectrum is cached because it takes that header.
        /// </summary>
        public AcquisitionResults Acquire(
            Dataset dataset,
            IAcquisitionParameters acquisitionParameters,
            CancellationToken cancelToken)
        {
            // Lets the retrying hardware wrapper stop on user cancel; AcquireXRays resets it to
            // None when acquisition ends.
            reliableBrukerService.CancellationToken = cancelToken;

            dataSetParameters = dataset.Parameters;
            this.dataset = dataset;

            Log.Info("Begin dataset acquisition at " + BuildAcquisitionParameterString(acquisitionParameters));
            using (Log.Performance("Dataset acquisition at " + BuildAcquisitionParameterString(acquisitionParameters) + " " + PrintDataSetInfo(dataSetParameters)))
            {
                // The registration only stops the progress timer and shows a stopping message; the
                // loops end by checking the token themselves.
                using (cancelToken.Register(CancelRequested))
                {
                    InitializeAcquisitionSettings();
                    PrepareForLongAcquisitions(dataset.Parameters);
                    SetupAndStartScanMaskTask(acquisitionParameters, cancelToken);

                    try
                    {
                        // If hardware setup or processor creation throws, the scan map event is
                        // detached and queued locations dropped so they do not leak into the next
                        // run; the scan map task itself is left running.
                        PrepareBrukerHardwareForAcquisition(acquisitionParameters);

                        xRayProcessor = new XRayProcessor(dataset.Parameters, dataset.Workspace, acquisitionParameters, cachedXRayHeaderInfo, dataset.SegmentationSettings, scanMaskTask);
                    }
                    catch (Exception)
                    {
                        scanMapsService.newXRayLocation -= ScanMapsService_newXRayLocation;
                        ClearXRayQueue();
                        throw;
                    }

                    // Disposing the processor here happens after WaitForProcessingEnd, on success,
                    // cancel and error paths alike.
                    using (xRayProcessor)
                    {
                        xRayProcessor.StartProcessing();

                        Exception processingException = null;
                        bool stopRequested = false;
                        try
                        {
                            AcquireXRays(xRayProcessor, acquisitionParameters, cancelToken);
                        }
                        catch (OperationCanceledException)
                        {
                            Log.Info("Stop requested by user during x ray acquisition.");
                            // Shows the stopping state; the finally below then skips overwriting
                            // it with the processing message.
                            dataset.AcquisitionReporter.Description = "Stopping...";
                            stopRequested = true;
                            xRayProcessor.Stop();
                            throw;
                        }
                        catch (Exception)
                        {
                            xRayProcessor.Stop();
                            throw;
                        }
                        finally
                        {
                            if (!stopRequested)
                            {
                                dataset.AcquisitionReporter.Description = "Processing X Rays...";
                            }
                            // Always waits for the processor, even after cancel or error, so its
                            // worker is done before disposal; any error it hit is returned rather
                            // than thrown.
                            processingException = xRayProcessor.WaitForProcessingEnd();
                        }

                        // A processing error is raised only when acquisition itself ended
                        // normally, since an acquisition exception already left the method through
                        // the finally.
                        if (processingException != null)
                        {
                            throw processingException; // Cannot ignore exceptions if they pop out here...
                        }
                        
                        Log.Info(string.Format("Received locations: {0}, Estimated: {1} Acquired {2}", xRayQueueCounter, scanMapsService.EstimatedXRayCount, acquiredXRays));

                        // The three counts should agree; a mismatch is only logged and results are
                        // still built.
                        if (xRayQueueCounter != scanMapsService.EstimatedXRayCount ||
                            xRayQueueCounter != acquiredXRays)
                        {
                            Log.Error(string.Format("Received locations: {0}, Estimated: {1} Acquired {2}", xRayQueueCounter, scanMapsService.EstimatedXRayCount, acquiredXRays));
                        }

                        Log.Info("Creating image results...");
                        dataset.AcquisitionReporter.Description = "Generating elemental images...";
                        // Builds images from the processor's quantification results and adds
                        // entries for the input images.
                        return CreateImageResults(acquisitionParameters, dataSetParameters, xRayProcessor.QuantificationResults);
                    }
                }
            }
        }

        /// <summary>
        /// Runs both acquisition passes with a 1 s progress timer and a 2 s log timer.
        /// System.Timers callbacks run on pool threads, so UpdateProgress and LogProgress read the
        /// shared counters while the loops change them.
        /// </summary>
        private void AcquireXRays(IXRayProcessor xRayProcessor, IAcquisitionParameters acquisitionParameters, CancellationToken cancelToken)
        {
            try
            {
                // Each timer field is set to null after a normal stop so the finally block knows
                // which timers are still running when an exception skipped that step.
                using (updateProgressTimer = CreateProgressTimer())
                {
                    using (logTimer = CreateLoggingTimer())
                    {
                        AcquireXRayBatches(acquisitionParameters, cancelToken, xRayProcessor, dataset);
                        // Told only after both passes end normally, so the processor can finish
                        // once its queue drains.
                        xRayProcessor.AllBatchesAreQueued = true;
                        logTimer.Stop();
                        logTimer = null;
                    }

                    updateProgressTimer.Stop();
                    updateProgressTimer = null;
                }
            }
            finally
            {
                if (updateProgressTimer != null)
                    updateProgressTimer.Stop();

                if (logTimer != null)
                    logTimer.Stop();

                // Detaching here stops late scan map events from refilling the queue after
                // acquisition; clearing the queue then discards any that arrived.
                scanMapsService.newXRayLocation -= ScanMapsService_newXRayLocation;
                reliableBrukerService.CancellationToken = CancellationToken.None;

                ClearXRayQueue();
            }
        }

        /// <summary>
        /// Drains leftover locations. TryDequeue failing while Count is above zero would mean
        /// another consumer took items, which is treated as an error.
        /// </summary>
        private void ClearXRayQueue()
        {
            while (xRayQueue.Count > 0)
            {
                XRayLocation location;
                if (!xRayQueue.TryDequeue(out location))
                    throw new InvalidOperationException("Unable to dequeue a left over xray point from the xray queue!");
            }
        }

        /// <summary>
        /// Runs the base pass, waits for the processor to finish its first-pass initialisation,
        /// then runs the long count pass when the processor has a long count manager.
        /// </summary>
        private void AcquireXRayBatches(IAcquisitionParameters acquisitionParameters, CancellationToken cancelToken, IXRayProcessor xRayProcessor, Dataset dataset)
        {
            Log.Info("Starting collection of X-rays in batches");
            acquisitionStart = DateTime.Now;

            using (Log.Performance("X-ray acquisition at " + BuildAcquisitionParameterString(acquisitionParameters)))
            {
                // Returns once the scan map has ended and every queued location has been measured
                // and handed to the processor.
                AcquisitionLoop(xRayProcessor, cancelToken);
            }


            // This will mean the nanomin processor is finished and the long count manager is not null...
            // Acquire the long count points...
            while (!xRayProcessor.Initialized)
            {
                // Polls every 10 ms; if the processor stops before reporting initialised, the wait
                // ends with an exception instead of spinning forever, and cancellation is honoured
                // each round.
                Thread.Sleep(10);
                cancelToken.ThrowIfCancellationRequested();

                if (!xRayProcessor.IsStillProcessing)
                {
                    Log.Error("Something failed during the first pass xray processing or initialization of the xray processor. Exiting out of wait for xray processor initialization.");
                    throw new Exception("Something failed out and ended the xray processor during the first pass.");
                }
            }

            // A null manager means no second pass; only the true acquisition time is logged and
            // the state set to processing.
            if (xRayProcessor.EdsLongCountManager != null)
            {
                Log.Info("Starting long count acquisition...");

                using (Log.Performance("LongCountAcquisition"))
                {
                    LongCountAcquisitionLoop(xRayProcessor, cancelToken);
                }
            }

            PerformanceLoggingService.LogExplicitTimeValue(" true xRay acquisition time", trueAcquisitionTime);
            dataset.AcquisitionReporter.AcquisitionState = AcquisitionState.Processing;
        }

        /// <summary>
        /// Keeps pulling batches while base-count processing can still add points or points are
        /// pending. The flag switches UpdateProgress to long count progress and is cleared only on
        /// normal exit.
        /// </summary>
        private void LongCountAcquisitionLoop(IXRayProcessor xRayProcessor, CancellationToken cancelToken)
        {
            isLongCountAcquisitionRunning = true;

            while (xRayProcessor.IsBaseCountStillProcessing || !xRayProcessor.EdsLongCountManager.LongCountPointsToBeAcquired.IsEmpty)
            {
                // Null when no points are pending; the loop then sleeps 10 ms and checks again,
                // since base processing may still add points.
                LongAcquisitionBatch lac = GetNextLongCountXRayBatch(xRayProcessor);

                if (lac != null)
                {
                    cancelToken.ThrowIfCancellationRequested();

                    // Removing points before measuring keeps the next call from choosing them
                    // again.
                    List<XRayLocation> batch = RemoveLongAcquisitonBatchFromQueue(xRayProcessor, lac);

                    // The batch's per-spectrum dwell becomes the current dwell, which
                    // LongCountDwellTime and progress estimates read.
                    dwellTimeInSeconds = lac.DwellTimePerSpectrum.TotalSeconds;
                    List<XRaySpectrum> acquiredSpectra = AcquireSpectraForLongCountXRayBatch(batch);
                    cancelToken.ThrowIfCancellationRequested();

                    acquiredLongCountXRays += acquiredSpectra.Count;

                    // Clearing these after the batch stops UpdateProgress from adding an in-batch
                    // estimate on top of the acquired count already raised above.
                    batchStartTime = null;
                    currentLongCountBatchSize = 0;

                    UpdateProgress();
                    cancelToken.ThrowIfCancellationRequested();

                    // The batch goes to the processor's long count queue, not the base queue.
                    ProcessLongCountXrayBatchResult(batch, acquiredSpectra, xRayProcessor, dwellTimeInSeconds);
                }

                Thread.Sleep(10);
            }

            isLongCountAcquisitionRunning = false;
        }

        /// <summary>
        /// Removes each chosen point by its X-ray index. Points another party already removed are
        /// skipped, so the returned batch can be shorter than the chosen set; that is only logged.
        /// The size counter matches the returned list.
        /// </summary>
        private List<XRayLocation> RemoveLongAcquisitonBatchFromQueue(IXRayProcessor xRayProcessor, LongAcquisitionBatch longAcquisitionBatch)
        {
            currentLongCountBatchSize = 0;
            List<XRayLocation> batch = new List<XRayLocation>();

            foreach (LongAcquisitionPoint laq in longAcquisitionBatch.LongAcquistionPoints)
            {
                LongCountPoint removedPoint;
                if (xRayProcessor.EdsLongCountManager.LongCountPointsToBeAcquired.TryRemove(laq.LongCountPoint.XrayIndex, out removedPoint))
                {
                    currentLongCountBatchSize++;
                    batch.Add(removedPoint.Location);
                }
            }

            if (batch.Count != longAcquisitionBatch.LongAcquistionPoints.Count)
            {
                Log.Error(string.Format("Failed to dequeue all measured points in next long acquisiton batch from xray processor collection. Expected {0}, Dequeued: {1}", longAcquisitionBatch.LongAcquistionPoints.Count, batch.Count));
            }

            return batch;
        }

        /// <summary>
        /// Works on a snapshot of pending points, so points added by the processor meanwhile wait
        /// for the next call. Each point gets a dwell from the calculator before the batch
        /// calculator picks the next batch.
        /// </summary>
        private LongAcquisitionBatch GetNextLongCountXRayBatch(IXRayProcessor xRayProcessor)
        {
            List<LongCountPoint> longCountPoints = xRayProcessor.EdsLongCountManager.LongCountPointsToBeAcquired.Values.ToList();

            if (longCountPoints.Count == 0)
            {
                return null;
            }

            List<LongAcquisitionPoint> longAcquisitonPints = BuildLongAcquisitionsPoints(longCountPoints);

            // The batch calculator gets fixed per-batch overhead, per-location overhead and the
            // configured batch size limit.
            return longAcquisitionBatchCalculator.FindNextBatch(longAcquisitonPints,
                configurationService.BrukerAcquisitionOverheadForBatch,
                configurationService.BrukerAcquisitionOverheadPerXrayLocation,
                configurationService.XrayBatchSize);
        }

        private List<LongAcquisitionPoint> BuildLongAcquisitionsPoints(List<LongCountPoint> longCountPoints)
        {
            List<LongAcquisitionPoint> longAcquisitonPints = new List<LongAcquisitionPoint>();

            string pointsString = "Long count acquisiton points:\n\n";
            foreach (LongCountPoint lcp in longCountPoints)
            {
                // Dwell is worked out from the counts the point already has, its target photon
                // count and the dataset dwell, and every point is logged in one message.
                TimeSpan calculatedLongCountDwell = longAcquistionDwellCalculator.CalculateLongAcquistionDwellTime(lcp.TotalCounts, lcp.TargetPhotonCount, TimeSpan.FromSeconds(dataSetParameters.DwellTime.Value));
                longAcquisitonPints.Add(new LongAcquisitionPoint(lcp, calculatedLongCountDwell));

                pointsString += string.Format("({0}, {1}) | dwell: {2}s | Counts: {3} | calculated remaining time: {4}ms\n", lcp.Position.X, lcp.Position.Y, dataSetParameters.DwellTime.Value, lcp.TotalCounts, calculatedLongCountDwell.TotalMilliseconds);
            }
            Log.Info(pointsString);

            return longAcquisitonPints;
        }

        /// <summary>
        /// Times the whole hardware call, adds it to true acquisition time and folds it into the
        /// long count overhead estimate.
        /// </summary>
        private List<XRaySpectrum> AcquireSpectraForLongCountXRayBatch(List<XRayLocation> xrayBatch)
        {
            batchStartTime = DateTime.Now;

            var acquiredSpectra = CollectXRayBatch(xrayBatch, LongCountDwellTime).ToList();

            DateTime t2 = DateTime.Now;

            trueAcquisitionTime += t2 - batchStartTime.Value;
            CheckForLargeOverheadTimeForBatchAcquisition(t2 - batchStartTime.Value, xrayBatch.Count, LongCountDwellTime);
            if (currentLongCountBatchSize > 0)
            {
                // Weighted running mean. With 50 long count X-rays done at 0.8, a batch of 10 at
                // 0.1 s dwell taking 1.25 s gives 0.1 × 10 / 1.25 = 0.8 per location, so (50 × 0.8
                // + 0.8 × 10) / 60 = 0.8.
                longCountAcqusitionOverhead = ((acquiredLongCountXRays * longCountAcqusitionOverhead) + ((LongCountDwellTime * currentLongCountBatchSize) / (t2 - batchStartTime.Value).TotalSeconds) * currentLongCountBatchSize) /
                                              (acquiredLongCountXRays + currentLongCountBatchSize);
            }
            return acquiredSpectra;
        }

        /// <summary>
        /// Compares measured batch time with pure dwell time. Less than pure dwell draws a warning;
        /// otherwise the overhead is warned about when it exceeds twice the configured overhead.
        /// For example, 1 s per batch plus 0.005 s for each of 100 locations gives 1.5 s expected,
        /// so warnings start above 3 s of overhead.
        /// </summary>
        private void CheckForLargeOverheadTimeForBatchAcquisition(TimeSpan actualTime, int xrayLocations, double dwellInSeconds)
        {
            TimeSpan calculatedXrayDwellTotal = TimeSpan.FromSeconds(xrayLocations * dwellInSeconds);
            TimeSpan batchOverheadTime = actualTime - calculatedXrayDwellTotal;

            if (batchOverheadTime.TotalSeconds < 0)
            {
                Log.Warn("Seems we may be acquiring less xrays on the bruker side than desired as our actual acquisiton time was faster than raw dwell * xray count within a batch.\n" +
                         string.Format("Calculated  = {0}s\n", calculatedXrayDwellTotal.TotalSeconds) +
                         string.Format("Actual time = {0}", actualTime.TotalSeconds));
            }
            else
            {
                TimeSpan expectedOverheadTime = configurationService.BrukerAcquisitionOverheadForBatch + TimeSpan.FromSeconds(xrayLocations * configurationService.BrukerAcquisitionOverheadPerXrayLocation.TotalSeconds);
                if (batchOverheadTime.TotalSeconds > expectedOverheadTime.TotalSeconds * 2)
                {
                    //We'll give it some leniency since the overhead time may be less than predicted for the analsysis stage.
                    Log.Warn("Acquisition overhead for latest batch was more than 3 times the normal value. Something may be slowing down the Bruker PC.");
                }
            }
        }

        /// <summary>
        /// Packs locations, spectra, the cached header and the dwell used, stamped with total true
        /// acquisition time so far.
        /// </summary>
        private void ProcessLongCountXrayBatchResult(List<XRayLocation> batch, List<XRaySpectrum> acquiredSpectra,
            IXRayProcessor xRayProcessor, double dwellTimeInSeconds)
        {
            ProcessingBatch pbatch = new ProcessingBatch(batch, acquiredSpectra, cachedXRayHeaderInfo, dwellTimeInSeconds)
            {
                TileAcquisitionTime = trueAcquisitionTime
            };

            xRayProcessor.QueueLongCountProcessingBatch(pbatch);

        }

        /// <summary>
        /// Each input image is inserted at the front, so they end up before the element images in
        /// reverse order. With inputs a and b, the list starts with "BSE 2" for b, then "BSE 1" for
        /// a.
        /// </summary>
        private AcquisitionResults CreateImageResults(IAcquisitionParameters acquisitionParameters,
            IDataSetParameters dataSetParameters, IEnumerable<QuantifiedElement> quantifiedElements)
        {
            AcquisitionResults results = imageCreationService.CreateImages(acquisitionParameters, quantifiedElements, dataSetParameters);

            int i = 1;
            foreach (string imageFile in acquisitionParameters.InputImageFiles)
            {
                results.Results.Insert(0, new AcquisitionResult
                {
                    Color = Color.White,
                    ElementName = string.Format("BSE {0}", i),
                    ImageFile = imageFile,
                    IsElementImage = false
                });

                ++i;
            }

            return results;
        }

        /// <summary>
        /// Base pass: keeps running while the scan map can still add locations or some are queued,
        /// and sleeps 10 ms when the queue is empty. Cancellation is checked between every step, so
        /// a stop takes effect after the hardware call in progress returns.
        /// </summary>
        private void AcquisitionLoop(IXRayProcessor xRayProcessor, CancellationToken cancelToken)
        {
            while (!ScanMapGenerationFinished || !xRayQueue.IsEmpty)
            {
                cancelToken.ThrowIfCancellationRequested();
                if (!xRayQueue.IsEmpty)
                {
                    var batch = GetNextXRayBatch();
                    cancelToken.ThrowIfCancellationRequested();

                    UpdateDwellTimeForBatch();
                    cancelToken.ThrowIfCancellationRequested();

                    List<XRaySpectrum> acquiredSpectra = AcquireSpectraForXRayBatch(batch);
                    cancelToken.ThrowIfCancellationRequested();

                    UpdateBatchAcquistionProgress();
                    cancelToken.ThrowIfCancellationRequested();

                    ProcessXrayBatchResult(batch, acquiredSpectra, xRayProcessor, dwellTimeInSeconds);
                }
                else
                {
                    Thread.Sleep(10);
                }
            }
            // Lets the processor know no more base batches will come, which the long count loop's
            // while condition depends on.
            xRayProcessor.AllBaseCountBatchesAreQueued = true;
        }

        /// <summary>
        /// Takes up to the configured batch size; it can be smaller when the queue runs short.
        /// currentBatchSize tracks the list so progress code can read it without the list.
        /// </summary>
        private List<XRayLocation> GetNextXRayBatch()
        {
            List<XRayLocation> batch = new List<XRayLocation>();
            currentBatchSize = 0;

            while (batch.Count < configurationService.XrayBatchSize
                   && xRayQueue.TryDequeue(out XRayLocation loc))
            {
                batch.Add(loc);
                ++currentBatchSize;
            }

            ++batchCounter;
            // Counts the new batch before it is acquired. With 300 acquired over 3 batches and a
            // new batch of 100, the mean is (300 + 100) / 4 = 100.
            averageBatchSize = (double)(acquiredXRays + currentBatchSize) / (double)batchCounter;

            return batch;
        }

        /// <summary>
        /// Same timing bookkeeping as the long count version, but it updates the base overhead and
        /// copies it into the long count overhead.
        /// </summary>
        private List<XRaySpectrum> AcquireSpectraForXRayBatch(List<XRayLocation> xrayBatch)
        {
            batchStartTime = DateTime.Now;

            var acquiredSpectra = CollectXRayBatch(xrayBatch, dwellTimeInSeconds).ToList();
            DateTime t2 = DateTime.Now;
            trueAcquisitionTime += t2 - batchStartTime.Value;
            CheckForLargeOverheadTimeForBatchAcquisition(t2 - batchStartTime.Value, xrayBatch.Count, LongCountDwellTime);

            if (currentBatchSize > 0)
            {
                // Weighted running mean of dwell over measured time per location. With 200 done at
                // 0.9, a batch of 100 at 0.01 s dwell taking 2 s gives 0.01 × 100 / 2 = 0.5, so
                // (200 × 0.9 + 0.5 × 100) / 300 ≈ 0.767.
                acqusitionOverhead = ((acquiredXRays * acqusitionOverhead) + (dwellTimeInSeconds * currentBatchSize / (t2 - batchStartTime.Value).TotalSeconds
                                     * currentBatchSize)) / (acquiredXRays + currentBatchSize);

                // Seeds the long count estimate so the second pass starts from the last base-pass
                // figure.
                longCountAcqusitionOverhead = acqusitionOverhead;
            }

            return acquiredSpectra;
        }

        /// <summary>
        /// Counts the batch as acquired and clears in-batch state before refreshing progress, so
        /// the batch is not counted twice.
        /// </summary>
        private void UpdateBatchAcquistionProgress()
        {
            acquiredXRays += currentBatchSize;
            batchStartTime = null;
            currentBatchSize = 0;

            UpdateProgress();
        }

        private void ProcessXrayBatchResult(List<XRayLocation> batch, List<XRaySpectrum> acquiredSpectra, IXRayProcessor xRayProcessor,
            double dwellTimeInSeconds)
        {
            ProcessingBatch pbatch = new ProcessingBatch(batch, acquiredSpectra, cachedXRayHeaderInfo, dwellTimeInSeconds)
            {
                TileAcquisitionTime = trueAcquisitionTime
            };

            xRayProcessor.QueueProcessingBatch(pbatch);
        }

        /// <summary>
        /// Sets image size from the first input image before collecting the header spectrum and
        /// checking detector temperature.
        /// </summary>
        private void PrepareBrukerHardwareForAcquisition(IAcquisitionParameters acquisitionParameters)
        {
            using (Log.Performance("Prepare for bruker acquisition"))
            {
                PrepareResolutions(acquisitionParameters.InputImageFiles.First());
                PrepareForXRayCollection();
            }
        }

        /// <summary>
        /// Fires every second on a pool thread until stopped.
        /// </summary>
        private Timer CreateProgressTimer()
        {
            var progressTimer = new Timer { AutoReset = true, Interval = 1000 };
            progressTimer.Elapsed += (sender, args) => UpdateProgress();
            progressTimer.Start();
            return progressTimer;
        }

        private Timer CreateLoggingTimer()
        {
            var loggingTimer = new Timer { AutoReset = true, Interval = 2000 };
            loggingTimer.Elapsed += (sender, args) => LogProgress();
            loggingTimer.Start();
            return loggingTimer;
        }

        /// <summary>
        /// Resets per-run counters; the cached header and detector start temperature are left as
        /// they are.
        /// </summary>
        private void InitializeAcquisitionSettings()
        {
            xRayQueueCounter = 0;
            averageBatchSize = 0;
            batchCounter = 0;
            batchStartTime = null;
            acquiredXRays = 0;
            acquiredLongCountXRays = 0;
            trueAcquisitionTime = TimeSpan.Zero;

            dwellTimeInSeconds = dataSetParameters.DwellTime.Value;
            toolUlitization = 1;
            // Starting guess for the overhead ratio before any batch has been timed.
            acqusitionOverhead = 0.9;
            longCountAcqusitionOverhead = 0.9;
            isLongCountAcquisitionRunning = false;
        }

        /// <summary>
        /// Subscribes before starting the task so no location raised early is missed.
        /// </summary>
        private void SetupAndStartScanMaskTask(IAcquisitionParameters acquisitionParameters, CancellationToken cancelToken)
        {
            scanMapsService.newXRayLocation += ScanMapsService_newXRayLocation;

            dataset.AcquisitionReporter.Description = string.Format("Generating Scan map for tile [{0}, {1}]...", acquisitionParameters.X, acquisitionParameters.Y);

            // Only the first input image is used to build the scan map.
            scanMaskTask = Task.Factory.StartNew(() => GenerateScanMap(acquisitionParameters.InputImageFiles.First(), cancelToken), cancelToken);
        }

        /// <summary>
        /// Runs on the thread that cancels the token, possibly while a batch is still in progress.
        /// </summary>
        private void CancelRequested()
        {
            Log.Info("Cancelling acquisition...");

            if (updateProgressTimer != null)
                updateProgressTimer.Stop();

            dataset.AcquisitionReporter.Description = "Stopping...";
        }

        /// <summary>
        /// Called from timers, events and both loops. It estimates how far the current batch has
        /// got from elapsed time and the overhead ratio, updates utilisation, writes a progress
        /// message and sets the estimated total and remaining time.
        /// </summary>
        private void UpdateProgress()
        {
            DateTime now = DateTime.Now;
            // Uses default(DateTime) as the "no batch running" marker.
            DateTime startTime = batchStartTime ?? new DateTime();

            var currentTrueTime = (startTime != new DateTime()) ?
                (trueAcquisitionTime + (now - startTime)) :
                trueAcquisitionTime;

            // Busy time over wall time since the base pass began; for example 6 s busy in 10 s
            // gives 0.6.
            toolUlitization = (now - acquisitionStart).TotalMilliseconds > 0
                                    ? (currentTrueTime.TotalMilliseconds / (now - acquisitionStart).TotalMilliseconds)
                                    : 0;

            // Elapsed time divided by the effective time per location. At 1 s into a batch with
            // 0.01 s dwell and 0.8 overhead, 1 / 0.0125 = 80 locations, then capped at the batch
            // size.
            estimatedXRaysAcquiredFromCurrentBatch = (startTime != new DateTime())
                ? ((now - startTime).TotalSeconds / (dataSetParameters.DwellTime.Value / acqusitionOverhead))
                : 0;

            estimatedXRaysAcquiredFromCurrentBatch = Math.Min(estimatedXRaysAcquiredFromCurrentBatch,
                currentBatchSize);

            // Retrying takes priority over progress text; a zero estimated count means the scan
            // map has not reported any locations yet.
            if (reliableBrukerService.IsRetrying)
            {
                dataset.AcquisitionReporter.Description = "Connection lost. Retrying...";
            }
            else if (scanMapsService.EstimatedXRayCount > 0)
            {
                if (isLongCountAcquisitionRunning)
                {
                    // Same estimate as the base pass, but using the long count dwell and overhead
                    // and capped at the long count batch size.
                    estimatedLongCountXRaysAcquiredFromCurrentBatch = (startTime != new DateTime())
                        ? ((now - startTime).TotalSeconds / (LongCountDwellTime / longCountAcqusitionOverhead))
                        : 0;

                    estimatedLongCountXRaysAcquiredFromCurrentBatch = Math.Min(
                        estimatedLongCountXRaysAcquiredFromCurrentBatch,
                        currentLongCountBatchSize);

                    double countsSumFromAllBatches = (100 * (acquiredLongCountXRays + estimatedLongCountXRaysAcquiredFromCurrentBatch));
                    // Done plus estimated, over done plus still pending. If the processor or
                    // manager is null, the denominator falls back to the current batch size.
                    double average =
                        countsSumFromAllBatches /
                        ((acquiredLongCountXRays + xRayProcessor?.EdsLongCountManager?.LongCountPointsToBeAcquired?.Count) ?? currentLongCountBatchSize);

                    // Clamped to 0–100 since pending counts change while this runs.
                    average = Math.Min(Math.Max(average, 0), 100);

                    dataset.AcquisitionReporter.Description = $"Long Count X-Rays:  {average:F1}%";
                }
                else
                {
                    // Progress against the scan map's current estimate, which can change while the
                    // map is built, so values outside 0–100 are logged and clipped.
                    var progress = 100 * (acquiredXRays +
                                          estimatedXRaysAcquiredFromCurrentBatch) /
                                   scanMapsService.EstimatedXRayCount;

                    if (progress > 100 || progress < 0)
                    {
                        Log.Warn($"XRay acquisition progress ({progress})% out of bounds [0,100]%. Clipping...");
                        LogProgress();
                        progress = Math.Min(Math.Max(progress, 0), 100);
                    }

                    dataset.AcquisitionReporter.Description = $"Acquiring X-Rays:  {progress:F1}%";
                }
            }
            else
            {
                dataset.AcquisitionReporter.Description = "Generating scan map...";
            }

            // Both times scale count × dataset dwell by utilisation. For example, 0.6 × 1000 ×
            // 0.01 s gives an estimated total of 6 s.
            dataset.AcquisitionReporter.EstimatedTime = TimeSpan.FromSeconds(toolUlitization * scanMapsService.EstimatedXRayCount * dataSetParameters.DwellTime.Value);
            dataset.AcquisitionReporter.EstimatedTimeLeft = TimeSpan.FromSeconds(toolUlitization * (scanMapsService.EstimatedXRayCount - (acquiredXRays + estimatedXRaysAcquiredFromCurrentBatch)) * dataSetParameters.DwellTime.Value);
        }

        /// <summary>
        /// Logs counters every 2 s unless the retry helper is retrying. Scan map progress counts
        /// acquired, in-batch and queued locations against the estimate.
        /// </summary>
        private void LogProgress()
        {
            if (!Retry.IsRetrying)
            {
                double scanMapProgress = scanMapsService.EstimatedXRayCount > 0 ? ((100 * (acquiredXRays + currentBatchSize + xRayQueue.Count)) / (double)scanMapsService.EstimatedXRayCount) : 0;
                Log.Info($"Acquisition state:: acquiredXRays: {acquiredXRays}+{estimatedXRaysAcquiredFromCurrentBatch:F1}={acquiredXRays + estimatedXRaysAcquiredFromCurrentBatch:F1}, "
                         + $"currentBatchSize: {currentBatchSize}, averageBatchSize: {averageBatchSize:F1}, estimatedXRayCount: {scanMapsService.EstimatedXRayCount}, toolUlitization: {toolUlitization:F3}, "
                         + $"acqusitionOverhead: {acqusitionOverhead:F3}, dwellTime: {dwellTimeInSeconds * 1000:F1}ms, xRayQueue: {xRayQueue.Count}, "
                         + $"scanMapProgress: {scanMapProgress:F1}%");
            }
        }

        /// <summary>
        /// Uses the dataset dwell once the scan map is done or before 100 locations are acquired.
        /// Otherwise the dwell is lengthened so the hardware keeps busy while waiting for
        /// locations. With 0.01 s dwell, 0.5 utilisation and 0.9 overhead, 0.01 / 0.5 × 0.9 × 0.99
        /// ≈ 0.0178 s. The result is never below the dataset dwell.
        /// </summary>
        private void UpdateDwellTimeForBatch()
        {
            if (scanMaskTask.IsCompleted || scanMaskTask.IsFaulted || scanMaskTask.IsCanceled || acquiredXRays < 100)
            {
                dwellTimeInSeconds = dataSetParameters.DwellTime.Value;
                return;
            }

            dwellTimeInSeconds = Math.Max(
                dataSetParameters.DwellTime.Value / toolUlitization * acqusitionOverhead * 0.99,
                dataSetParameters.DwellTime.Value);
        }

        /// <summary>
        /// Runs on the scan map task. Scan map settings come from the dataset parameters, converted
        /// from metres to micrometres.
        /// </summary>
        private ScanMap GenerateScanMap(string inputImageFile, CancellationToken cancelToken,
            IProgress<string> progress = null)
        {
            using (Log.Performance("Create scan map for mode '" + dataSetParameters.AcquisitionMode.Value + "'"))
            {
                using (var loader = new GrayscaleFileLoader(inputImageFile))
                {
                    using (var bitmap = loader.ToBitmap())
                    {
                        double tileImageHfwInMeters = dataSetParameters.TileImageHfw.Value;
                        // Image width over field width in metres, divided by a million to give
                        // pixels per micrometre; 1024 pixels over 0.0005 m gives 2.048.
                        double pixelsPerMicron = bitmap.Width / tileImageHfwInMeters / 1000000;

                        ScanMapSettings settings = new ScanMapSettings
                        {
                            BackgroundBse = dataSetParameters.BseThreshold.Value,
                            PixelsPerMicron = pixelsPerMicron,
                            Resolution = new Size(bitmap.Width, bitmap.Height),
                            ScanMode = ((DatasetParameterAcquisitionMode)dataSetParameters.AcquisitionMode).GetValueAsScanMode(),
                            XRaySpacingInMicrometers = dataSetParameters.XRaySpacing.Value * 1000000,
                            GrainSizeInMicrons = dataSetParameters.GrainSize.Value * 1000000
                        };

                        return scanMapsService.GetScanMap(bitmap, settings, cancelToken, dataset.SegmentationSettings, progress);
                    }
                }
            }
        }

        /// <summary>
        /// An empty batch returns without a hardware call. Dwell is passed in whole milliseconds,
        /// truncated, so 0.0178 s becomes 17 ms.
        /// </summary>
        private IEnumerable<XRaySpectrum> CollectXRayBatch(IEnumerable<XRayLocation> xRayBatch, double xRayDwellTime)
        {
            XRayLocation[] xrayCollection = xRayBatch.ToArray();

            if (xrayCollection.Length == 0)
            {
                return new List<XRaySpectrum>();
            }

            XRayCoordinate[] coordinates = xrayCollection.Select(l => new XRayCoordinate{X = l.XRayCoordinate.X, Y = l.XRayCoordinate.Y}).ToArray();

            return reliableBrukerService.StartPointListMeasurementEx(1, xrayCollection.Length, coordinates, (int)(xRayDwellTime * 1000));
        }

        /// <summary>
        /// Measures one spectrum at a point using the hardware's live-time mode. It waits for the
        /// detector temperature first, then polls the busy state until done or timed out, then
        /// reads the spectrum.
        /// </summary>
        private XRaySpectrum CollectSingleXRaySpectrum(XRayCoordinate coordinate, double xRayAcquisitionTime)
        {
            Log.Info("Collecting single X-ray spectrum...");
            WaitForDetectorTemperatureInRange();
            int lifeTimeInMilliseconds = (int) xRayAcquisitionTime;
            // The argument is taken as milliseconds. The timeout is ten times that, but never
            // under one minute; 100 ms gives max(60 s, 1 s) = 60 s.
            TimeSpan timeoutPeriod = TimeSpan.FromMilliseconds(Math.Max(TimeSpan.FromMinutes(1).TotalMilliseconds, lifeTimeInMilliseconds * 10));

            reliableBrukerService.ImageSetPoint(coordinate.X, coordinate.Y);
            reliableBrukerService.StartSpectrumLifeTimeMeasurement(1, lifeTimeInMilliseconds);

            Stopwatch timer = new Stopwatch();
            timer.Start();
            // Polls continuously without sleeping; on timeout the measurement is stopped before
            // the exception is thrown.
            while (true)
            {
                bool isBusy;
                double actualLifeTimeInSeconds, realTimeInSeconds;
                reliableBrukerService.GetSpectrumMeasureState(1, out isBusy, out actualLifeTimeInSeconds, out realTimeInSeconds);

                if (!isBusy)
                {
                    break;
                }

                if (timer.Elapsed >= timeoutPeriod)
                {
                    reliableBrukerService.StopSpectrumMeasurement(1);
                    throw new HardwareException("Spectrum live time measurement timed out");
                }
            }

            reliableBrukerService.ReadSpectrum(1);

            XRaySpectrum xraySpectrum;
            reliableBrukerService.GetSpectrum(1, out xraySpectrum);

            // A zero offset is replaced by a fixed value for the two supported channel counts; any
            // other size throws.
            if (xraySpectrum.ChannelOffset == 0)
            {
                switch (xraySpectrum.ChannelData.Length)
                {
                    case 2048:
                        xraySpectrum.ChannelOffset = 48;
                        break;
                    case 4096:
                        xraySpectrum.ChannelOffset = 96;
                        break;
                    default:
                        throw new HardwareException($"Unexpected bruker spectrum size ({xraySpectrum.ChannelData.Length},) there is no way of knowing where the zero channel is.");
                }
            }

            return xraySpectrum;
        }

        /// <summary>
        /// Tile position as "(X, Y, Z)" for log messages.
        /// </summary>
        private string BuildAcquisitionParameterString(IAcquisitionParameters parameters)
        {
            return $"({parameters.X}, {parameters.Y}, {parameters.Z})";
        }

        /// <summary>
        /// One log line of dataset parameters, each followed by ", ".
        /// </summary>
        private string PrintDataSetInfo(IDataSetParameters parameters)
        {
            var output = "";
            output += "AcquisitionMode: " + parameters.AcquisitionMode.Value + ", ";
            output += "Elements: " + FlattenElementList(parameters.Elements.GetElements()) + ", ";
            output += "BseHighVoltage: " + parameters.BseHighVoltage.Value + ", ";
            output += "BseThreshold: " + parameters.BseThreshold.Value + ", ";
            output += "BseDwellTime: " + parameters.BseDwellTime.Value + ", ";
            output += "DwellTime: " + parameters.DwellTime.Value + ", ";
            output += "ExternalDatasetId: " + parameters.ExternalDatasetId.Value + ", ";
            output += "GrainSize: " + parameters.GrainSize.Value + ", ";
            output += "XRaySpacing: " + parameters.XRaySpacing.Value + ", ";
            output += "TileImageHfw: " + parameters.TileImageHfw.Value + ", ";
            return output;
        }

        /// <summary>
        /// Joins the names with ", "; an empty list gives an empty string and avoids a negative
        /// Substring length.
        /// </summary>
        private string FlattenElementList(List<string> elements)
        {
            if (elements.Count == 0)
            {
                return "";
            }

            var output = "";
            foreach (var element in elements)
            {
                output += element + ", ";
            }
            return output.Substring(0, output.Length - 2);
        }

        /// <summary>
        /// Collects the header spectrum only on this instance's first run, recording the detector
        /// temperature first as the baseline for later checks. The header collection itself waits
        /// on temperature against that baseline, so the baseline must be set before it.
        /// </summary>
        private void PrepareForXRayCollection()
        {
            Log.Info("Preparing for X-ray collection");

            if (cachedXRayHeaderInfo == null)
            {
                detectorStartTemp = GetDetectorTemperature();

                Log.Info("Updating cached X-ray spectrum header");

                double xRayDwellForHeaderCollection = 100;
                cachedXRayHeaderInfo = CollectSingleXRaySpectrum(new XRayCoordinate {X = 0, Y = 0},
                    xRayDwellForHeaderCollection);

                Log.Info("X-ray spectrum header updated");
            }

            // Runs on every call, so later runs also wait for the detector against the baseline
            // from the first run.
            WaitForDetectorTemperatureInRange();
        }

        /// <summary>
        /// Copies the BSE image's width and height into the image configuration, keeping the
        /// current resolution and force flags. The first two values read are discarded.
        /// </summary>
        private void PrepareResolutions(string bseImageFile)
        {
            Log.Info("Preparing detector resolution");
            int bseWidth = 0, bseHeight = 0;

            using (var bseImage = new Bitmap(bseImageFile))
            {
                bseWidth = bseImage.Width;
                bseHeight = bseImage.Height;
            }

            int dummy;
            int resolution;
            bool forceResolution, forceAspectRatio;
            reliableBrukerService.ImageGetConfiguration(out dummy, out dummy, 
                out resolution, out forceResolution, out forceAspectRatio);
            reliableBrukerService.ImageSetConfiguration(bseWidth, bseHeight, 
                resolution, forceResolution, forceAspectRatio);
        }

        /// <summary>
        /// Both handlers may run on any thread that raises the event.
        /// </summary>
        private void ReliableBrukerService_IsRetryingChanged(object sender, EventArgs e)
        {
            UpdateProgress();
        }

        private void ScanMapsService_EstimatedXRayCountChanged(object sender, EventArgs e)
        {
            UpdateProgress();
        }

        /// <summary>
        /// Runs on the thread that raises the event, normally the scan map task. Each location is
        /// queued and counted for the final consistency check.
        /// </summary>
        private void ScanMapsService_newXRayLocation(object sender, EventArgs<List<XRayLocation>> e)
        {
            foreach (XRayLocation value in e.Data)
            {
                xRayQueue.Enqueue(value);
                ++xRayQueueCounter;
            }
        }

        /// <summary>
        /// Only for recipe datasets. It checks that the recipe exists in the local database and
        /// throws if not, then creates the long count dwell calculator.
        /// </summary>
        private void PrepareForLongAcquisitions(IDataSetParameters dataSetParameters)
        {
            if(isLongAcquisitionDataset)
            {
                string nanominProcessingRecipeName = dataSetParameters.ProcessingRecipe.Value;
                using (var dbContext = mineralReferenceDbContextFactory.Connect(DbConnectMode.ReadWrite))
                {
                    if (dbContext.RecipesList.FirstOrDefault(r => r.Name == nanominProcessingRecipeName) == null)
                    {
                        throw new InvalidOperationException($"Cannot create long acquisition dwell calculator since processing recipe {nanominProcessingRecipeName} doesnt exist in the local MRE database!");
                    }

                    longAcquistionDwellCalculator = new LongAcquisitionDwellCalculator();
                }
            }
            else
            {
                Log.Info("No nanomin processing recipe selected. No long acquistion will occur.");
            }
        }

        private double GetDetectorTemperature()
        {
            double temperature;
            reliableBrukerService.GetSpectrometerParam(1, "DetectorTemperature", out temperature);
            return temperature;
        }

        /// <summary>
        /// Loops until the detector is less than DetectorTempShift degrees above the start
        /// temperature. It polls every 500 ms, checks cooling on each pass, logs when the wait
        /// starts and ends, and throws after about five minutes. With a start of -25 °C, a reading
        /// of -23 °C is 2 above and returns at once.
        /// </summary>
        private void WaitForDetectorTemperatureInRange()
        {
            Log.Info("Waiting for detector temperature to be within range.");
            var timer = Stopwatch.StartNew();
            int calls = 0;
            while (true)
            {
                EnabledDetectorCoolingIfDisabled();

                double currentDetectorTemperature = GetDetectorTemperature();

                if (currentDetectorTemperature - detectorStartTemp < DetectorTempShift)
                {
                    if (calls > 0)
                    {
                        Log.Info("Detector temperature returned to below maximum threshold, resuming measurement. " +
                                 $"DetectorTemperature = {currentDetectorTemperature}°C; " +
                                 $"MaxDetectorTemperature = {detectorStartTemp + DetectorTempShift}°C;" +
                                 $"ElapsedTimeAboveMaxTemperature = {timer.Elapsed.TotalSeconds}s");
                    }
                    return;
                }

                if(calls == 0)
                {
                    Log.Info("WARNING: Detector temperature is above maximum threshold. Waiting for detector temperature to drop below threshold before resuming measurement. " +
                        $"DetectorTemperature = {currentDetectorTemperature}°C; MaxDetectorTemperature = {detectorStartTemp + DetectorTempShift}°C");
                }

                // Checked after the first reading, so an in-range detector never waits and the
                // timeout applies only while it stays too warm.
                if (timer.Elapsed > DetectorMaxWaitTime)
                {
                    throw new HardwareException("X-ray detector cooling problem encountered");
                }

                Thread.Sleep(DetectorPollInterval);
                calls++;
            }
        }

        /// <summary>
        /// Sends a query and, only when the reply matches the given string exactly, sends a second
        /// command; the log text calls this setting the cooling mode.
        /// </summary>
        private void EnabledDetectorCoolingIfDisabled()
        {
            var result = reliableBrukerService.SendRclCommand(1, "$DF");
            if (result == "!DF 0")
            {
                Log.Info("Detector cooling mode has changed,setting to thermostat operation...");
                result = reliableBrukerService.SendRclCommand(1, "$DK 1");
                Log.Info("Set Cooling mode. CoolingModeResult = " + result);
            }
        }
    }
}
