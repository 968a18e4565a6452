/*
 * Runs a background thread that takes batches of spectra queued by other threads for one tile,
 * appends them to the x-ray file, classifies each measured point's elements in parallel and saves
 * points and quantifications to the dataset database. Work goes in two phases: the short-count
 * queue is drained first, and spectra that need more photons are held by the long count processor.
 * The long-count queue is drained afterwards, merging those spectra with their extra counts. Both
 * queues and the enqueue counter are shared with callers under processingQueueLock. Callers start
 * the thread once, queue batches, set the two "all queued" flags, then block in
 * WaitForProcessingEnd or Dispose. A stop request or any failure rolls the database back;
 * otherwise the tile results are saved before the database is closed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Fenvaza.Bruker.Services;
using Fenvaza.Bruker.Services.AcquisitionService.Types;
using Fenvaza.Bruker.Services.ClassificationService.Types;
using Fenvaza.Bruker.Services.ConfigurationService;
using Fenvaza.Bruker.Services.DatabaseService;
using Fenvaza.Bruker.Services.DatabaseService.Types;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.PerformanceLoggingService;
using Fenvaza.Bruker.Services.ScanMapService;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;
using Fenvaza.Interface.Dataset;
using Fenvaza.Interface.Dataset.Parameters;
using Fenvaza.Interface.Exceptions;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using Fei.Applications.NanoMineral.BasicTypes.Models.AcquisitionPerformance;
using Fei.Applications.NanoMineral.BasicTypes.QemScan;
using Fei.Applications.NanoMineral.Database;
using ImageProcessing.SampleSegmentation;
using BrukerService.Interface.Types;
using ClassifiedResult.Interface.Particles;
using Nano.BasicTypes.Models.SegmentationSettings;
using Nano.Utils.Common.Collections;


#pragma warning disable 1591

namespace Fenvaza.Bruker.Common
{
    /// <summary>
    /// Owns one processing thread per tile; the public queue methods and flags are meant to be used
    /// from other threads while ProcessLoop runs.
    /// </summary>
    public class XRayProcessor : IXRayProcessor, IDisposable
    {
        /// <summary>
        /// Compared after ToLower in ProcessingRecipeSelected, so "none" and "NONE" both turn off
        /// long count mineral detection.
        /// </summary>
        public const string DefaultRecipeNameForNoMineralProcessing = "none";

        #region Private fields
        /// <summary>
        /// Used once at the end of a successful run to turn sampleSegmentationSettings into the
        /// string stored with the tile's segmentation settings.
        /// </summary>
        private SampleSegmentationSettingsFileHandler sampleSegmentationSettingsFileHandler;

        /// <summary>
        /// Each read resolves the service again from FenvazaServices; the class keeps no instance
        /// of it.
        /// </summary>
        private IDatabaseService databaseService
        {
            get { return FenvazaServices.Get<IDatabaseService>(); }
        }

        private IMineralReferenceDbContextFactory mreDbFactory
        {
            get { return FenvazaServices.Get<IMineralReferenceDbContextFactory>(); }
        }

        private IConfigurationService configurationService
        {
            get { return FenvazaServices.Get<IConfigurationService>(); }
        }
        private IPerformanceLoggingService PerformanceLoggingService
        {
            get { return FenvazaServices.Get<IPerformanceLoggingService>(); }
        }
        private IMineralReferenceDbContextFactory mineralReferenceDbContextFactory
        {
            get { return FenvazaServices.Get<IMineralReferenceDbContextFactory>(); }
        }
        private IElementClassifierFactory elementClassifierFactory
        {
            get { return FenvazaServices.Get<IElementClassifierFactory>(); }
        }
        private IMeasuredSpectrumFactoryBuilder meauredSpectrumFactoryBuilder
        {
            get { return FenvazaServices.Get<IMeasuredSpectrumFactoryBuilder>(); }
        }
        /// <summary>
        /// Prefix for every log line, holding the tile's X and Y so lines from processors of
        /// different tiles can be told apart.
        /// </summary>
        private readonly string logName;
        /// <summary>
        /// Error handed back by WaitForProcessingEnd; null after a clean run. Close and dispose
        /// failures replace it with a new exception whose suggestion text carries the earlier
        /// message.
        /// </summary>
        private System.Exception innerProcessException;

        // Element Classification fields
        private Task elementClassifierCreationTask;
        /// <summary>
        /// Assigned inside elementClassifierCreationTask, so it must not be read before that task
        /// has been waited on.
        /// </summary>
        private IElementClassifier elementClassifier;

        // recipe/acquisition parameters
        private readonly IDataSetParameters dataSetParameters;
        /// <summary>
        /// Folder passed to the database and x-ray IO services; also quoted in the suggestion text
        /// of close errors.
        /// </summary>
        private readonly string workspace;
        private readonly IAcquisitionParameters acquisitionParameters;
        /// <summary>
        /// Supplies the Mn FWHM for the real calibration and the channel energy and offset written
        /// to the x-ray file.
        /// </summary>
        private readonly XRaySpectrum cachedXrayInfo;
        /// <summary>
        /// Resolved once when the object is built, unlike the services above, which are looked up
        /// on every access.
        /// </summary>
        private readonly ILongCountMineralJudgeFactory longCountMineralJudgeFactory = FenvazaServices.Get<ILongCountMineralJudgeFactory>();
        /// <summary>
        /// Its Result is read only on the success path of ProcessLoop, which blocks there until the
        /// scan map exists.
        /// </summary>
        private readonly Task<ScanMap> scanMapTask;

        /// <summary>
        /// Guards both queues, totalxRayCount and classifyElementsTotalTime, because enqueuers, the
        /// processing thread and parallel workers all touch them.
        /// </summary>
        private readonly object processingQueueLock = new object();
        /// <summary>
        /// Short-count batches, consumed by ProcessBatch.
        /// </summary>
        private readonly Queue<ProcessingBatch> processingBatchQueue = new Queue<ProcessingBatch>();
        /// <summary>
        /// Long-count batches, consumed by ProcessLongCountBatch only after the short-count phase
        /// ends.
        /// </summary>
        private readonly Queue<ProcessingBatch> processingLongCountBatchQueue = new Queue<ProcessingBatch>();

        /// <summary>
        /// Index the next appended spectrum gets in the x-ray file; seeded from the file's existing
        /// SpectraCount so new ids continue after spectra already stored.
        /// </summary>
        private int xRaysStored = 0;

        private bool disposed;
        /// <summary>
        /// Set by Stop and polled without a lock by the batch loop and the parallel classification
        /// loop.
        /// </summary>
        private bool stopping;

        /// <summary>
        /// Sum of Count over every batch enqueued on either queue; saved with the tile acquisition
        /// results.
        /// </summary>
        private int totalxRayCount = 0;
        /// <summary>
        /// Overwritten by each processed batch, so the value saved is the TileAcquisitionTime of
        /// the last batch handled.
        /// </summary>
        private TimeSpan totalAcquisitionTime;

        /// <summary>
        /// These three totals accumulate over all batches and are written to the performance log by
        /// Dispose.
        /// </summary>
        private TimeSpan saveSpectraTotalTime = TimeSpan.Zero;
        private TimeSpan classifyElementsTotalTime = TimeSpan.Zero;
        private TimeSpan saveQuantificationsTotalTime = TimeSpan.Zero;
        private bool allBatchesAreQueued;
        /// <summary>
        /// Filled after each successful database save and exposed directly through
        /// QuantificationResults.
        /// </summary>
        private readonly LinkedList<QuantifiedElement> elementQuantResults = new LinkedList<QuantifiedElement>();
        /// <summary>
        /// Non-null once StartProcessing has run, which makes a second start throw; Dispose joins
        /// and clears it.
        /// </summary>
        private Thread xrayProcessorThread = null;
        #endregion

        #region External Properties

        /// <summary>
        /// Upper bound for WaitForProcessingToFinish; once the waited time passes it, a
        /// TimeoutException is thrown.
        /// </summary>
        public TimeSpan DisposeTimeOutThreshold { get; set; } = TimeSpan.FromMinutes(15);

        /// <summary>
        /// How long the processing thread sleeps when its current queue is empty before looking
        /// again.
        /// </summary>
        public int DefaultProcessorSleepTimeoutMilliseconds { get; set; } = 1000;

        /// <summary>
        /// Taken in the constructor and stored as the measurement start in both the performance
        /// record and the tile results.
        /// </summary>
        private DateTime measurementStartTime { get; }

        /// <summary>
        /// True from StartProcessing until ProcessLoop's inner finally or the thread's crash
        /// handler clears it; waiting methods poll this.
        /// </summary>
        public bool IsStillProcessing { get; private set; }

        /// <summary>
        /// Cleared when the short-count phase returns normally, and again unconditionally when
        /// ProcessLoop ends.
        /// </summary>
        public bool IsBaseCountStillProcessing { get; private set; }

        /// <summary>
        /// Created in Initialize, so it is null until the processing thread has set up the database
        /// and x-ray file.
        /// </summary>
        public Services.AcquisitionService.Types.LongCountEdsProcessor EdsLongCountManager { get; private set; }

        /// <summary>
        /// Once true, the short-count phase ends as soon as its queue is empty.
        /// </summary>
        public bool AllBaseCountBatchesAreQueued { get; set; }

        /// <summary>
        /// Returns the live linked list rather than a snapshot.
        /// </summary>
        public IEnumerable<QuantifiedElement> QuantificationResults { get { return elementQuantResults; } }
        /// <summary>
        /// Serialized only when tile results are saved.
        /// </summary>
        private ImageProcessing.SampleSegmentation.SampleSegmentationSettings sampleSegmentationSettings;

        // when set to true, the long count processing loop ends once its queue has been emptied.
        public bool AllBatchesAreQueued
        {
            get { return allBatchesAreQueued; }
            set
            {
                // Every assignment, including the reset in StartProcessing, is logged.
                Log.Info(String.Format("{0} IsAllBatchesQueued set to {1}", logName, value));
                allBatchesAreQueued = value;
            }
        }

        /// <summary>
        /// Set at the end of Initialize, after the x-ray file metadata and the tile set entry have
        /// been written.
        /// </summary>
        public bool Initialized { get; private set; }

        #endregion

        /// <summary>
        /// Only stores the inputs; no database, file or thread is touched until StartProcessing.
        /// </summary>
        public XRayProcessor(
            IDataSetParameters dataSetParameters,
            string workspace,
            IAcquisitionParameters acquisitionParameters,
            XRaySpectrum cachedXrayInfo,
            ImageProcessing.SampleSegmentation.SampleSegmentationSettings sampleSegmentationSettings,
            Task<ScanMap> scanMapTask )
        {
            this.dataSetParameters = dataSetParameters;
            this.sampleSegmentationSettings = sampleSegmentationSettings; 
            this.workspace = workspace;
            this.acquisitionParameters = acquisitionParameters;
            this.cachedXrayInfo = cachedXrayInfo;
            this.scanMapTask = scanMapTask;

            // With X = 3 and Y = 7 this gives "[XRayProcessor (3, 7)]".
            logName = String.Format("[XRayProcessor ({0}, {1})]", acquisitionParameters.X, acquisitionParameters.Y);

            measurementStartTime = DateTime.Now;
            sampleSegmentationSettingsFileHandler  = new SampleSegmentationSettingsFileHandler();
        }


        /// <summary>
        /// Can be called once per instance; it resets the flags and launches ProcessLoop on a
        /// dedicated thread.
        /// </summary>
        public void StartProcessing()
        {
            if(xrayProcessorThread != null)
            {
                throw new InvalidOperationException("Background processing thread already started");
            }

            // Set before the thread starts so a caller that waits right away does not see
            // processing as already finished.
            IsStillProcessing = true;
            IsBaseCountStillProcessing = true;
            AllBaseCountBatchesAreQueued = false;
            AllBatchesAreQueued = false;

            // Anything escaping ProcessLoop, such as the wrapped database initialization failure,
            // is recorded for WaitForProcessingEnd and IsStillProcessing is cleared so waiters
            // stop polling.
            xrayProcessorThread = new Thread(() =>
            {
                try
                {
                    this.ProcessLoop();
                }
                catch (Exception ex)
                {
                    Log.Error(this.logName + " Unhandled exception caught processing xrays. Processing thread has died: " + ex.Message + "\r\n" + ex.StackTrace);
                    innerProcessException = ex;
                    IsStillProcessing = false;
                }
            });

            xrayProcessorThread.Name = "XrayProcessorThread";
            // A background thread does not keep the process alive on its own.
            xrayProcessorThread.IsBackground = true;
            // Lowered priority favours the acquisition threads that feed the queues.
            xrayProcessorThread.Priority = ThreadPriority.BelowNormal;
            xrayProcessorThread.Start();
        }

        #region Processing infrastructure

        /// <summary>
        /// Shared enqueue path for both queues. The log text is built under the lock so the count
        /// and sum match the queue at that instant, then written after the lock is released; two
        /// batches of 100 and 50 spectra log as "2 batches of 150 spectra".
        /// </summary>
        private void EnqueueBatchImpl(Queue<ProcessingBatch> destination, ProcessingBatch processingBatch)
        {
            string queueStateLog;
            lock (processingQueueLock)
            {
                destination.Enqueue(processingBatch);
                totalxRayCount += processingBatch.Count;
                queueStateLog = string.Format("{0} Queue state: {1} batches of {2} spectra", 
                   logName, 
                   destination.Count, 
                   destination.Sum(i => i.Count));
            }

            Log.Info(queueStateLog);
        }

        /// <summary>
        /// Long-count batches are only consumed once the short-count phase has finished, so they
        /// wait in their queue until then.
        /// </summary>
        public void QueueLongCountProcessingBatch(ProcessingBatch processingBatch)
        {
            Log.Info(String.Format(
                "{0} QueueLongCountProcessingBatch processingBatchSize: {1}...", this.logName, processingBatch.Count));
            this.EnqueueBatchImpl(this.processingLongCountBatchQueue, processingBatch);
        }

        public void QueueProcessingBatch(ProcessingBatch processingBatch)
        {
            Log.Info(String.Format("{0} QueueProcessingBatch processingBatchSize: {1}...", this.logName, processingBatch.Count));
            this.EnqueueBatchImpl(this.processingBatchQueue, processingBatch);
        }
        
        /// <summary>
        /// Stops the processor.
        /// </summary>
        /// <remarks>
        /// This causes the processor to finish processing spectra in its 
        /// queue and then close out, in the case where the user stopped
        /// the acquisition prematurely.
        /// </remarks>
        public void Stop()
        {
            // Only raises the flag: the batch loop sees it after the current batch, the parallel
            // classifier checks it per point, and ProcessLoop then rolls the database back instead
            // of saving tile results.
            stopping = true;
        }

        /// <summary>
        /// Blocks until the processing thread finishes; see Dispose(bool).
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Creates the dataset database in the workspace and initializes it before any other file
        /// is opened.
        /// </summary>
        private IDatabase InitializeDatabase()
        {
            var db = databaseService.CreateDatabase(dataSetParameters.ExternalDatasetId.Value, this.workspace);
            db.Initialize();

            return db;
        }

        /// <summary>
        /// Processes the xray batches impl.
        /// </summary>
        /// <param name="database">The database.</param>
        /// <param name="xRayIO">The x ray input output.</param>
        /// <param name="queue">The queue.</param>
        /// <param name="processBatch">The process batch.</param>
        /// <param name="allBatchesQueued">Returns which all Batches Queued.</param>
        /// <param name="logDescription">The logDescription of this call.</param>
        /// <param name="totalXraysProcessed">The total xrays processed.</param>
        /// <returns>Bool value</returns>
        private bool ProcessXrayBatchesImpl(
            IDatabase database, 
            IXrayIO xRayIO, 
            Queue<ProcessingBatch> queue,
            Action<ProcessingBatch, IDatabase, IXrayIO> processBatch, 
            Func<bool> allBatchesQueued,
            string logDescription,
            out int totalXraysProcessed)
        {
            // Shared loop for both phases. It takes one batch per pass, processes it or sleeps
            // when none is waiting, then ends with false once the phase's flag is set and the
            // queue is empty, or with true when stopping is seen. stopping is tested only at the
            // end of a pass, so one pass always runs. An exception from processBatch leaves the
            // loop and reaches ProcessLoop.
            bool stopped = false;
            totalXraysProcessed = 0;
            do
            {
                ProcessingBatch batch = GetNextBatchImpl(this.processingQueueLock, queue);

                if (batch != null)
                {
                    processBatch(batch, database, xRayIO);
                    totalXraysProcessed += batch.Count;
                }
                else
                {
                    // Idle wait so an empty queue does not spin while the acquisition side is
                    // still producing batches.
                    Thread.Sleep(DefaultProcessorSleepTimeoutMilliseconds);
                }

                bool breakLoop;
                lock (processingQueueLock)
                {
                    // Tested after the batch is processed and under the lock producers use, so a
                    // batch enqueued just before the flag was set is still taken on a later pass.
                    breakLoop = allBatchesQueued() && !queue.Any();
                }

                if (breakLoop)
                {
                    Log.Info(this.logName + logDescription +
                             " Breaking processing loop due to all batches have being queued and no batches are left to process.");
                    return stopped;
                }
            } while (!stopping);

            Log.Info(this.logName + logDescription + " Breaking processing loop due to stop request.");
            stopped = true;

            return stopped;
        }

        /// <summary>
        /// Processes the stage for non-long count mineral processing.
        /// </summary>
        /// <param name="database">The database.</param>
        /// <param name="xRayIO">The x ray input output.</param>
        /// <param name="totalShortCountXraysProcessed">The total short count xrays processed.</param>
        /// <returns>Bool Value</returns>
        private bool ProcessAllXrayBatches(
            IDatabase database, 
            IXrayIO xRayIO, 
            out int totalShortCountXraysProcessed)
        {
            // do while loop. Do until all batches are queued, then process batches until we're
            // caught up and all batches are processed (and all Xrays are processed since a batch never gets
            // split across multiple threads)
            Func<bool> allBatchesQueued = () => AllBaseCountBatchesAreQueued;
            // The short-count phase ends on AllBaseCountBatchesAreQueued, not AllBatchesAreQueued.
            var stopped = this.ProcessXrayBatchesImpl(
                database, 
                xRayIO, 
                this.processingBatchQueue, 
                this.ProcessBatch,
                allBatchesQueued, 
                "(Short Count)", 
                out totalShortCountXraysProcessed);
            // Reached only when the loop returns normally; after an exception the flag is cleared
            // in ProcessLoop's finally instead.
            this.IsBaseCountStillProcessing = false;
            return stopped;
        }

        /// <summary>
        /// Processes the stage for long count mineral detection.
        /// </summary>
        /// <param name="database">The database.</param>
        /// <param name="xRayIO">The x ray input output.</param>
        /// <param name="totalLongCountXraysProcessed">The total long count xrays processed.</param>
        /// <returns>Bool Value</returns>
        private bool ProcessAllLongCountXrayBatches(
            IDatabase database, 
            IXrayIO xRayIO, 
            out int totalLongCountXraysProcessed)
        {
            // The long-count phase ends on AllBatchesAreQueued, which callers set after the last
            // long-count batch.
            Func<bool> allBatchesQueued = () => AllBatchesAreQueued;
            return this.ProcessXrayBatchesImpl(
                database, 
                xRayIO, 
                this.processingLongCountBatchQueue, 
                this.ProcessLongCountBatch,
                allBatchesQueued,
                "(Long Count)",
                out totalLongCountXraysProcessed);
        }

        /// <summary>
        /// Body of the processing thread. Order: open the database, open the x-ray file and mineral
        /// reference context, write metadata and start the classifier, run the short-count phase,
        /// then the long-count phase unless stopped, then save tile results. Any failure or a stop
        /// rolls back. The finally blocks close the database, clear the state flags and release the
        /// remaining resources.
        /// </summary>
        private void ProcessLoop()
        {
            IDatabase database;
            try
            {
                database = this.InitializeDatabase();
            }
            catch (Exception e)
            {
                // Thrown before the try below, so no rollback or close is attempted; the thread's
                // handler in StartProcessing records it.
                throw new FenvazaException("Unable to initialize database", e);
            }

            IXrayIO xRayIO = null;
            IMreDbContext mreDbContext = null;
            try
            {
                xRayIO = this.databaseService.GetXRayIO(this.workspace);
                // The x-ray file's spectrum count is narrowed to int and becomes the first id for
                // spectra appended by this processor.
                this.xRaysStored = (int)xRayIO.SpectraCount;
                mreDbContext = this.mineralReferenceDbContextFactory.Connect(DbConnectMode.ReadOnly);

                // Must run before any batch, because it creates EdsLongCountManager and the
                // classifier task that the batch handlers use.
                this.Initialize(database, xRayIO);

                DateTime processStartTime = DateTime.Now;
                int totalShortCountXraysProcessed;
                var stopped = this.ProcessAllXrayBatches(database, xRayIO, out totalShortCountXraysProcessed);
                // Includes the idle sleeps spent waiting for batches, not only processing time.
                double baseCountProcessingSeconds = (DateTime.Now - processStartTime).TotalSeconds;

                double longCountProcessingSeconds = 0;
                int totalLongCountXraysProcessed = 0;

                // Only enter long count phase if the base phase wasn't stopped
                if (!stopped)
                {
                    DateTime longCountProcessStartTime = DateTime.Now;
                    stopped = this.ProcessAllLongCountXrayBatches(
                            database,
                            xRayIO,
                            out totalLongCountXraysProcessed);

                    // Stays 0 when the long-count phase handled no spectra.
                    if (totalLongCountXraysProcessed > 0)
                    {
                        longCountProcessingSeconds = (DateTime.Now - longCountProcessStartTime).TotalSeconds;
                    }
                }
                
                if (stopped)
                {
                    Log.Info(this.logName + " Processing manually stopped. Rolling back changes.");
                    // The return below still runs the finally, so the rolled-back database is
                    // closed and disposed.
                    database.Rollback();
                    return;
                }

                Log.Info(this.logName + " Finished processing. Saving tile acquistion results to db...");
                var datasetId = this.dataSetParameters.ExternalDatasetId.Value;
                var tilePoint = new Point(this.acquisitionParameters.X, this.acquisitionParameters.Y);
                // Blocks until the scan map is ready; if that task failed, the exception lands in
                // the catch below.
                var scanMap = this.scanMapTask.Result;
                var tilePerf = AcquisitionPerformance.CreateNew(datasetId,
                    tilePoint,
                    scanMap.ParticleSplitTime,
                    scanMap.GrainProcessTime,
                    baseCountProcessingSeconds,
                    longCountProcessingSeconds,
                    totalShortCountXraysProcessed,
                    totalLongCountXraysProcessed,
                    this.measurementStartTime,
                    DateTime.Now);

                // Defaults stored when neither configuration switch changes them; the enum names
                // are stored as strings.
                GrainSegmentationAlgorithm grainSegmentationAlgorithm = GrainSegmentationAlgorithm.NadeauPetersVersion;
                ParticleSplitterAlgorithm particleSplitterAlgorithm = ParticleSplitterAlgorithm.New;
                if (this.configurationService.UseNewGrainSegmentationAlgorithm)
                {
                    grainSegmentationAlgorithm = GrainSegmentationAlgorithm.JanVersion;
                }

                if (this.configurationService.UseNewParticlesSplitterAlgorithm)
                {
                    particleSplitterAlgorithm = ParticleSplitterAlgorithm.New;
                }

                var sampleSegmentationSettingsString = this.sampleSegmentationSettingsFileHandler.WriteToMemory(this.sampleSegmentationSettings);
                var segmentationSettings = SegmentationSettings.CreateNew(datasetId, particleSplitterAlgorithm.ToString(), grainSegmentationAlgorithm.ToString(), sampleSegmentationSettingsString);
                // The dataset id, start time, last batch's acquisition time, enqueued spectrum
                // count, performance record, segmentation settings and scan map are saved
                // together.
                database.SaveTileAcquisitionResults(this.dataSetParameters.ExternalDatasetId.Value, measurementStartTime, totalAcquisitionTime.TotalSeconds, totalxRayCount, tilePerf, segmentationSettings, scanMap);
            }
            catch (Exception e)
            {
                // A NotSupportedException wrapped one level down has its own message reported;
                // anything else gets a generic rollback message.
                string logMessage = (e.InnerException is NotSupportedException) ? e.InnerException.Message : this.logName + " Unknown error during processing. Rolling back changes.";

                Log.Error(logMessage, e);
                innerProcessException = new Exception(logMessage, e);
                database.Rollback();
            }
            finally
            {
                // Runs after success, stop or error; on error the rollback has already happened,
                // so CloseAndSave then writes whatever state remains.
                try
                {
                    database.CloseAndSave();
                    database.Dispose();
                }
                catch (Exception e)
                {
                    var suggestionText = innerProcessException == null
                        ? "Ensure you have a network connection and disk space available at '" + this.workspace + "'"
                        : "Ensure you have a network connection and disk space available at '" + this.workspace + "' " +
                          innerProcessException.Message;

                    // Replaces any earlier error, but the suggestion text carries the earlier
                    // message so it is not lost.
                    innerProcessException = new FenvazaAcquisitionException("Error trying to close database.", suggestionText,
                        e);
                }
                finally
                {
                    // Cleared even when closing fails, so WaitForProcessingEnd cannot wait
                    // forever; the disposals that follow may still be running when it returns,
                    // while Dispose's Join waits for them.
                    database = null;
                    IsStillProcessing = false;
                    IsBaseCountStillProcessing = false;
                }

                try
                {
                    // Waits so the classifier task has ended before shared objects are released;
                    // if that task faulted, Wait rethrows here and the failure is reported as a
                    // close error.
                    this.elementClassifierCreationTask?.Wait();
                    this.EdsLongCountManager?.Dispose();
                    xRayIO?.Dispose();
                    mreDbContext?.Dispose();
                }
                catch (Exception e)
                {
                    var suggestionText = innerProcessException == null
                        ? "Ensure you have a network connection and disk space available at '" + this.workspace + "'"
                        : "Ensure you have a network connection and disk space available at '" + this.workspace + "' " +
                          innerProcessException.Message;

                    innerProcessException = new FenvazaAcquisitionException("Error trying to close xray file.", suggestionText,
                        e);
                }
                finally
                {
                    xRayIO = null;
                    mreDbContext = null;
                }
            }
        }

        /// <summary>
        /// Returns the oldest batch, or null when the queue is empty; the test and dequeue share
        /// one lock so two consumers cannot take the same batch.
        /// </summary>
        private static ProcessingBatch GetNextBatchImpl(object concurrentQueueLock, Queue<ProcessingBatch> queue)
        {
            lock (concurrentQueueLock)
            {
                if (queue.Any())
                {
                    return queue.Dequeue();
                }
            }

            return null;
        }

        #endregion

        /// <summary>
        /// Builds the calibration and configuration once and uses them everywhere: written into the
        /// x-ray file, stored in the tile set entry, and passed to the element classifier and long
        /// count detection. The classifier is built on a thread-pool task while processing starts;
        /// QuantifySpectraAndSaveMeasuredPointsAndElementsToDatabase waits for it. Only the first
        /// input image file is used, for its width.
        /// </summary>
        private void Initialize(IDatabase database, IXrayIO xRayIO)
        {
            IEdsSystemCalibration currentSystemCalibration = BuildCalibration();
            SystemConfiguration currentSystemConfiguration = BuildConfiguration();

            var calibrationInfoString =
                $"Xray Processor calibration/configuration:\n\nCalibration Setup:\n" +
                $"  CountRateCalibration: {currentSystemCalibration.CountRateCalibration}\n" +
                $"  CurrentMnFwhmKv: {currentSystemCalibration.CurrentMnFwhmKv}\n\n" +
                $"Configuration Setup\n" +
                $"  BeamVoltageKeV: {currentSystemConfiguration.BeamVoltageKeV}\n" +
                $"  SEMModel: {currentSystemConfiguration.SEMModel}\n XRayDetectorModel: {currentSystemConfiguration.XRayDetectorModel}";

            Log.Info(logName + " " + calibrationInfoString);

            SaveEdsMetadataToXrayFile(xRayIO, currentSystemConfiguration, currentSystemCalibration);
            SaveNewTileSetAcquisition(currentSystemConfiguration, currentSystemCalibration, acquisitionParameters.InputImageFiles.First(), database);

            elementClassifierCreationTask = Task.Run(() =>
            {
                elementClassifier = elementClassifierFactory.CreateClassifier(mreDbFactory, currentSystemConfiguration, currentSystemCalibration);
            });


            // Reads SemConfiguration, channel energy and zero-peak offset back from xRayIO, which
            // SaveEdsMetadataToXrayFile set just above, so that call must come first.
            IMeasuredSpectrumFactory measuredSpectrumFactory =
                meauredSpectrumFactoryBuilder.Create(
                    xRayIO.SemConfiguration, xRayIO.ChannelEnergyKeV, xRayIO.ZeroPeakChannelOffset,
                    xRayIO.ZeroPeakChannelOffset, xRayIO.MnFwHmKv);

            this.EdsLongCountManager = new Services.AcquisitionService.Types.LongCountEdsProcessor(
                    measuredSpectrumFactory, 
                    this.dataSetParameters.DwellTime);

            // With no recipe, the long count manager exists but no long count detection is
            // started.
            if (ProcessingRecipeSelected())
            {
                this.EdsLongCountManager.StartCreatingLongCountDetection(
                        this.dataSetParameters, 
                        this.mreDbFactory,  
                        this.longCountMineralJudgeFactory, 
                        currentSystemCalibration, 
                        currentSystemConfiguration);
            }
            else
            {
                Log.Info("no processing recipe selected. No Mineral searching will occurr.");
            }

            Initialized = true;
        }

        /// <summary>
        /// Handles one long-count batch: EdsLongCountManager combines it with the short-count
        /// spectra it held back, and the result is saved with every measured point flagged as long
        /// acquisition. Errors are logged and rethrown, ending the processing loop.
        /// </summary>
        private void ProcessLongCountBatch(ProcessingBatch processingBatch, IDatabase database, IXrayIO xRayIO)
        {
            try
            {
                using (Log.Performance(
                    string.Format("{0} Processing long count batch of ({1} xrays)", this.logName, processingBatch.Count)))
                {
                    lock (processingQueueLock)
                    {
                        Log.Info(string.Format("{0} Queue state:  {1} batches of {2} spectra",
                            this.logName, this.processingLongCountBatchQueue.Count,
                            this.processingLongCountBatchQueue.Sum(i => i.Count)));
                    }

                    // Each batch overwrites the tile acquisition time, so the last batch processed
                    // decides the saved value.
                    this.totalAcquisitionTime = processingBatch.TileAcquisitionTime;

                    var longCountSpectraToSave = this.EdsLongCountManager.AddLongCountSpectraToPreviousShortCountSpectra(
                        processingBatch);

                    this.QuantifySpectraAndSaveMeasuredPointsAndElementsToDatabase(
                        longCountSpectraToSave, 
                        database, 
                        xRayIO,
                        forceMeasuredPointsAsLongCount: true);
                }
            }
            catch (Exception e)
            {
                Log.Error(
                    string.Format("{0} Error processing long count batch of({1} xrays).",
                        this.logName, processingBatch.Count), e);
                throw;
            }
        }

        /// <summary>
        /// Splits a short-count batch by classification. Standard spectra are saved as normal
        /// points; LongCountButAlreadySatisfiesPhotonCountRequirement spectra are saved now but
        /// flagged as long acquisition; LongCount spectra are not saved yet, only handed to the
        /// manager for extra acquisition and later merging. A missing or empty class is skipped.
        /// Errors are logged and rethrown.
        /// </summary>
        private void ProcessBatch(ProcessingBatch processingBatch, IDatabase database, IXrayIO xRayIO)
        {
            try
            {
                using (Log.Performance(
                    string.Format("{0} Processing batch of ({1} xrays)", this.logName, processingBatch.Count)))
                {
                    lock (processingQueueLock)
                    {
                        Log.Info(string.Format("{0} Queue state:  {1} batches of {2} spectra",
                            logName, 
                            processingBatchQueue.Count,
                            processingBatchQueue.Sum(i => i.Count)));
                    }

                    this.totalAcquisitionTime = processingBatch.TileAcquisitionTime;

                    var spectraByClassification = this.EdsLongCountManager.IdentifyLongCountSpectra(
                        processingBatch.SpectraWithXrayLocation);

                    if (spectraByClassification.TryGetValue(
                            LongCountEdsProcessor.SpectraClassification.Standard, 
                            out IReadOnlyCollection<LongCountEdsProcessor.SpectraClassificationInfo> saveTheseStandardSpectra)
                        && saveTheseStandardSpectra.Any())
                    {
                        this.QuantifySpectraAndSaveMeasuredPointsAndElementsToDatabase(
                            saveTheseStandardSpectra.Select(s => s.SpectrumAndLocation),
                            database, 
                            xRayIO, 
                            forceMeasuredPointsAsLongCount: false);
                    }

                    if (spectraByClassification.TryGetValue(
                            LongCountEdsProcessor.SpectraClassification.LongCountButAlreadySatisfiesPhotonCountRequirement,
                            out IReadOnlyCollection<LongCountEdsProcessor.SpectraClassificationInfo> saveTheseLongCountNotRequiredSpectra)
                        && saveTheseLongCountNotRequiredSpectra.Any())
                    {
                        this.QuantifySpectraAndSaveMeasuredPointsAndElementsToDatabase(
                            saveTheseLongCountNotRequiredSpectra.Select(s => s.SpectrumAndLocation),
                            database, 
                            xRayIO, 
                            forceMeasuredPointsAsLongCount: true);
                    }

                    if (spectraByClassification.TryGetValue(
                            LongCountEdsProcessor.SpectraClassification.LongCount,
                            out IReadOnlyCollection<LongCountEdsProcessor.SpectraClassificationInfo> saveTheseLongCountSpectra)
                        && saveTheseLongCountSpectra.Any())
                    {
                        this.EdsLongCountManager.QueueUpLongCountSpectraForAdditionalAcquisition(saveTheseLongCountSpectra);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("{0} Error processing batch of({1} xrays).", logName, processingBatch.Count), e);
                throw;
            }
        }

        /// <summary>
        /// Appends the spectra to the x-ray file, waits for the classifier, classifies every point
        /// in parallel, then saves points and quantifications in one call and adds them to
        /// QuantificationResults. When a stop is seen, it returns after classification without
        /// saving to the database, although the spectra are already in the x-ray file.
        /// </summary>
        private void QuantifySpectraAndSaveMeasuredPointsAndElementsToDatabase(
            IEnumerable<ISpectrumAndLocation> spectraToSave, 
            IDatabase database, 
            IXrayIO xRayIO, 
            bool forceMeasuredPointsAsLongCount)
        {
            var savePointsStart = DateTime.Now;
            var measuredPointsToSave = SaveSpectra(spectraToSave, xRayIO, forceMeasuredPointsAsLongCount);
            this.saveSpectraTotalTime += (DateTime.Now - savePointsStart);
            var quantifications = new ConcurrentBag<QuantifiedElement>();

            // wait for the element classifier to finish being created before continuing..
            this.elementClassifierCreationTask.Wait();
            // One worker per logical processor at most.
            var maxDegreeOfParallelism = Environment.ProcessorCount;
            Parallel.ForEach(
                measuredPointsToSave,
                new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism },
                () => TimeSpan.Zero,
                (measuredPoint, loopState, thisThreadCumulativeProcessingTime) =>
                {
                    var thisPointProcessingTime = TimeSpan.Zero;

                    var classificationStart = DateTime.Now;
                    foreach (var quantifiedElement in elementClassifier.Classify(measuredPoint))
                    {
                        quantifications.Add(quantifiedElement.QuantifiedElement);
                    }

                    thisPointProcessingTime += (DateTime.Now - classificationStart);

                    if (this.stopping)
                    {
                        Log.Info(this.logName +
                                 " breaking out of parallel loop classification of measured points due to stop request.");
                        // Break stops new iterations from starting; iterations already running
                        // still complete.
                        loopState.Break();
                    }

                    thisThreadCumulativeProcessingTime = thisThreadCumulativeProcessingTime.Add(thisPointProcessingTime);
                    return thisThreadCumulativeProcessingTime;
                },
                (totalProcessingTimesFromThreads) =>
                {
                    lock (this.processingQueueLock)
                    {
                        this.classifyElementsTotalTime += totalProcessingTimesFromThreads;
                    }
                });

            // Checked again after the parallel loop, since Break alone does not tell the caller
            // that a stop happened.
            if (this.stopping)
            {
                Log.Info(this.logName + " breaking out of classification of measured points due to stop request.");
                return;
            }

            var saveQuantificationsStart = DateTime.Now;
            // Points and quantifications are passed as lists, so the database gets fixed
            // collections rather than deferred queries.
            database.SaveMeasuredPoints(measuredPointsToSave.Select(mpw => mpw.MeasuredPoint).ToList(), quantifications.ToList());
            this.saveQuantificationsTotalTime += (DateTime.Now - saveQuantificationsStart);

            // ReSharper disable once ImplicitlyCapturedClosure
            quantifications.ForEach(element => this.elementQuantResults.AddLast(element));
        }

        /// <summary>
        /// Appends each spectrum's channel counts to the x-ray file and builds a measured point
        /// whose spectrum id is its index there; with xRaysStored at 40, three spectra get ids 40,
        /// 41 and 42 and the counter ends at 43. The result is a filled list, so the caller can
        /// enumerate it twice without appending again.
        /// </summary>
        private IEnumerable<IMeasuredPointWrapper> SaveSpectra(
            IEnumerable<ISpectrumAndLocation> spectra,
            IXrayIO xRayIO, 
            bool forceMeasuredPointsAsLongCount)
        {
            var measuredPointCreator = new MeasuredPointCreator();
            var measuredPointWrappers = new List<IMeasuredPointWrapper>();
            foreach (var spectraAndLocation in spectra)
            {
                var spectrum = spectraAndLocation.Spectrum;
                var location = spectraAndLocation.Location;
                var spectrumId = this.xRaysStored++;
                xRayIO.AppendSpectra(spectrum.ChannelCounts.ToArray());
                var measuredPoint = measuredPointCreator.CreateMeasuredPointFromXray(
                    spectraAndLocation, 
                    new Point(this.acquisitionParameters.X, this.acquisitionParameters.Y), 
                    spectrumId);

                // Only sets the flag to true; with false, the value chosen by MeasuredPointCreator
                // is kept.
                if (forceMeasuredPointsAsLongCount)
                {
                    measuredPoint.IsLongAcquisition = true;
                }

                measuredPointWrappers.Add(new MeasuredPointWrapper(measuredPoint, spectrum, location));
            }

            return measuredPointWrappers;
        }

        /// <summary>
        /// With simulated results a fixed configuration is returned; otherwise the system type, the
        /// configured detector type and the BSE high voltage are used.
        /// </summary>
        private SystemConfiguration BuildConfiguration()
        {
            if (configurationService.UseSimulatedResults)
            {
                return new SystemConfiguration("Quanta FEG",
                        "XFlash 5030",
                        15.0);
            }

            return new SystemConfiguration(this.dataSetParameters.SystemType.Value,
                    this.configurationService.BrukerDetectorType,
                    this.dataSetParameters.BseHighVoltage.Value / 1e3);
        }

        /// <summary>
        /// With simulated results a fixed FWHM is used; otherwise the Mn FWHM from the cached x-ray
        /// info.
        /// </summary>
        private IEdsSystemCalibration BuildCalibration()
        {
            if (configurationService.UseSimulatedResults)
            {
                return new SystemCalibration(
                    0.2345678901,
                    1.0);
            }

            return new SystemCalibration(
                    this.cachedXrayInfo.MnFWHMKeV,
                    1.0);
        }

        private void SaveEdsMetadataToXrayFile(IXrayIO xrayIO, ISemConfiguration configuration, IEdsSystemCalibration calibration)
        {
            Log.Info(this.logName + " Preparing XRayIO file...");

            // Batch mode is switched on before any spectra are appended by the batch handlers.
            xrayIO.BatchProcessingMode = true;
            xrayIO.SemConfiguration = configuration;
            xrayIO.EdsCalibration = calibration;
            xrayIO.CopperCountRate = 1.0;  // Always set the cu count rate to 1 because in v3 we are using Rc instead of Cu for calibration purpose

            xrayIO.ChannelEnergyKeV = this.cachedXrayInfo.ChannelEnergyKeV;
            // The channel offset is narrowed to ushort, so it has to fit in 0 to 65535.
            xrayIO.ZeroPeakChannelOffset = (ushort)this.cachedXrayInfo.ChannelOffset;

            Log.Info(this.logName + " Preparing XRayIO file done");
        }

        /// <summary>
        /// Opens the tile image only to read its width, then writes the tile set entry with pixel
        /// size, FWHM, x-ray spacing and acquisition settings.
        /// </summary>
        private void SaveNewTileSetAcquisition(ISemConfiguration configuration, IEdsSystemCalibration calibration, string inputImageFile, IDatabase database)
        {
            var datasetId = this.dataSetParameters.ExternalDatasetId.Value;
            var tileImageWidth = 0;
            using (Bitmap tileImage = new Bitmap(inputImageFile))
            {
                tileImageWidth = tileImage.Width;
            }

            // Horizontal field width times one million, divided by the image width in pixels; a
            // width of 2 over 1000 pixels gives 2000.
            var pixelSizeInNm = (dataSetParameters.TileImageHfw.Value * 1 * 1000 * 1000) / tileImageWidth;
            var xRayDimensionInNm = this.dataSetParameters.XRaySpacing.Value * 1000 * 1000;  // convert from mm to nm

            database.CreateOrUpdateTileSetEntry(
                datasetId,
                configuration, 
                pixelSizeInNm, 
                calibration.CurrentMnFwhmKv.GetValueOrDefault(), 
                xRayDimensionInNm,
                this.dataSetParameters.BseThreshold.Value, 
                this.dataSetParameters.BseDwellTime.Value, 
                this.dataSetParameters.DwellTime.Value, 
                this.dataSetParameters.AcquisitionMode.Value);
        }

        /// <summary>
        /// Adds the tile coordinates in front of the message, for example "Tile (3, 7) Save spectra
        /// total time".
        /// </summary>
        private void LogPerformanceWithTileId(TimeSpan timeSpan, string message)
        {
            var fullMessage = string.Format(
                "Tile ({0}, {1}) {2}", 
                this.acquisitionParameters.X,
                this.acquisitionParameters.Y,
                message);
            PerformanceLoggingService.LogExplicitTimeValue(fullMessage, timeSpan);
        }

        #region Member processor termination methods
        /// <summary>
        /// Blocks until processing ends and returns the recorded error, or null when there was
        /// none.
        /// </summary>
        public Exception WaitForProcessingEnd()
        {
            WaitForProcessingToFinish();

            return this.innerProcessException;
        }

        /// <summary>
        /// Polls once a second. The check runs before each sleep, so with the 15 minute default the
        /// TimeoutException comes after 901 seconds of waiting, the first check where the waited
        /// time exceeds 900.
        /// </summary>
        private void WaitForProcessingToFinish()
        {
            var waitedTime = TimeSpan.FromSeconds(0);
            var waitTime = TimeSpan.FromSeconds(1);
            while (IsStillProcessing)
            {
                if (waitedTime > DisposeTimeOutThreshold)
                {
                    throw new TimeoutException(string.Format(
                            "Waited for xray processor to finish up for over {0} minutes. It shouldn't take this long. Crashing out.",
                            waitedTime.TotalMinutes));
                }

                lock (this.processingQueueLock)
                {
                    Log.Info(string.Format(
                        "Waiting for xray processor to finish processing....(waited time: {0} seconds), processingBatchQueue length: {1}, processingLongCountBatchQueue length: {2}",
                        waitedTime.TotalSeconds, this.processingBatchQueue.Count, this.processingLongCountBatchQueue.Count));
                }

                Thread.Sleep(waitTime);
                waitedTime += waitTime;
            }
        }
        #endregion

        /// <summary>
        /// Logs the totals gathered over all batches; the mineral check time is zero when the long
        /// count manager was never created.
        /// </summary>
        private void WriteOutPerformanceTimes()
        {
            LogPerformanceWithTileId(this.saveSpectraTotalTime, "Save spectra total time");
            LogPerformanceWithTileId(this.classifyElementsTotalTime, "classify elements total time");
            LogPerformanceWithTileId(this.saveQuantificationsTotalTime, "save measuredPoints and quantifications total time");
            LogPerformanceWithTileId(this.EdsLongCountManager?.LongCountMineralCheckTime ?? TimeSpan.Zero, "run mineral classification on measured points total time");
        }

        /// <summary>
        /// True only for a recipe name that is neither null, empty nor "none" in any letter case.
        /// </summary>
        private bool ProcessingRecipeSelected()
        {
            string recipeName = this.dataSetParameters.ProcessingRecipe.Value;
            return !string.IsNullOrEmpty(recipeName) &&
                 !recipeName.ToLower().Equals(DefaultRecipeNameForNoMineralProcessing);
        }

        /// <summary>
        /// Marks the object disposed first so a second call does nothing, then waits for processing
        /// to end, joins the thread, disposes the long count manager and logs the performance
        /// totals. If the wait times out, the TimeoutException leaves Dispose with the object
        /// already marked disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposed = true;

                    WaitForProcessingToFinish();
                    this.xrayProcessorThread?.Join();
                    this.xrayProcessorThread = null;
                    this.EdsLongCountManager?.Dispose();

                    WriteOutPerformanceTimes();
                    Log.Info(this.logName + " Disposed");
                }
            }
        }
    }
}
