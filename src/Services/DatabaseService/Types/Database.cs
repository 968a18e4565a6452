/*
 * Wraps one workspace's x-ray measurement database for the length of an acquisition. Initialize
 * migrates the database, connects a context, runs raw SQL settings on its connection and takes the
 * context's batch writer. The save methods then write tile-set metadata, per-tile totals and
 * measured points through that context and writer, and CloseAndSave disposes both and clears the
 * open flag. Each save method throws if called before Initialize, and Dispose throws unless
 * CloseAndSave ran first, so the order is Initialize, saves, optionally Rollback, CloseAndSave,
 * then Dispose. One lock object guards opening, closing and the disposal check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fenvaza.Bruker.Common;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.ScanMapService;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using Fei.Applications.NanoMineral.BasicTypes.Models.AcquisitionPerformance;
using Fei.Applications.NanoMineral.Database;
using Nano.BasicTypes.Models.SegmentationSettings;
using Nano.Utils.Common;

namespace Fenvaza.Bruker.Services.DatabaseService.Types
{
    public sealed class Database : IDatabase
    {
        private IXRayDbContext context;
        private IBatchAcquisitionWriter batchAcquisitionWriter;
        private readonly string workspace;
        private readonly IXRayDbContextFactoryFactory xRayDbContextFactoryFactory;

        /// <summary>
        /// True from the end of a successful Initialize until CloseAndSave, and Dispose refuses to
        /// finish while it is set.
        /// </summary>
        private bool resourceHandleOpen;

        public bool Disposed { get; private set; }

        /// <summary>
        /// Serialises Initialize, CloseAndSave and the check in Dispose so the open flag and the
        /// context and writer fields change together.
        /// </summary>
        private object resourceCheckLock = new object();

        public Database(string workspace, IXRayDbContextFactoryFactory xRayDbContextFactoryFactory)
        {
            this.workspace = workspace;
            this.xRayDbContextFactoryFactory = xRayDbContextFactoryFactory;
        }
        
        public void SaveMeasuredPoints(ICollection<MeasuredPoint> measuredPoints, IEnumerable<QuantifiedElement> quantifications)
        {
            // The writer rather than the context is checked because points go only through the
            // batch writer taken from the context in Initialize.
            if (batchAcquisitionWriter == null)
            {
                throw new NullReferenceException($"You must call 'Initialize' before calling 'SaveMeasuredPoints'");
            }

            using (Log.Performance($"BatchAcquisitionWriter EnqueueData {measuredPoints.Count} measuredPoints and quantifications"))
            {
                // Points and quantifications are handed to the writer's EnqueueData, and nothing
                // here calls context.SaveChanges for them.
                batchAcquisitionWriter.EnqueueData(measuredPoints, quantifications);
            }
        }

        public void CreateOrUpdateTileSetEntry(
            Guid tileSetGuid, ISemConfiguration configuration,
            double bsePixelSizeInMicrons,
            double currentMnFwhmKv,
            double edsPixelSizeMicrons,
            double backgroundBseThreshold, double bseDwellTime, double edsDwellTime,
            string measurementMode
        )
        {
            if (context == null)
            {
                throw new NullReferenceException($"You must call 'Initialize' before calling 'CreateOrUpdateTileSetEntry'");
            }

            // SingleOrDefault returns null for a new guid and throws if more than one tile set has
            // that id, so each id is expected at most once.
            var tileSet = context.TileSets.SingleOrDefault(t => t.Id == tileSetGuid);

            // Converts inputs to the units TileSet takes: a threshold of 0.5 becomes 127.5, a BSE
            // dwell of 2e-6 s becomes 2 microseconds, and an EDS dwell of 0.005 s becomes 5
            // milliseconds.
            const int grayScaleConversionFactor = 255;
            const int secondsToMicroseconds = (int)1e6;
            const int secondsToMilliseconds = 1000;
            
            var bsegrayscaleThreshold = backgroundBseThreshold * grayScaleConversionFactor;
            var bseDwellTimeInMicroseconds = bseDwellTime * secondsToMicroseconds;
            var edsDwellTimeInMilliseconds = edsDwellTime * secondsToMilliseconds;

            // A string matching a MeasurementModes name is used as is. Otherwise the Bruker
            // Centroid value maps to PseudoPeak, and anything else, null included, becomes
            // Unknown.
            if (!Enum.TryParse(measurementMode, out TileSet.MeasurementModes measurementModesParsed))
            {
                if (measurementMode == BrukerAcquisitionMode.Centroid)
                {
                    measurementModesParsed = TileSet.MeasurementModes.PseudoPeak;
                }
                else
                {
                    measurementModesParsed = TileSet.MeasurementModes.Unknown;
                }
            }

            if (tileSet == null)
            {
                // A new tile set is added together with a lookup entry that maps the guid to
                // itself. The same trailing zero arguments are passed on the update path.
                tileSet = new TileSet(tileSetGuid, configuration, bsePixelSizeInMicrons, currentMnFwhmKv, edsPixelSizeMicrons, bsegrayscaleThreshold, bseDwellTimeInMicroseconds, edsDwellTimeInMilliseconds, 0, 0, 0, 0, 0);
                tileSet.MeasurementMode = measurementModesParsed;

                context.TileSets.Add(tileSet);
                context.TileSetIdLookup.Add(new TileSetIdLookup(tileSetGuid, tileSetGuid));
                context.SaveChanges();            // This save is needed in order for the measured point save to succeed on the other db context.
            }
            else
            {
                // TileSet already exist, update
                tileSet.Update(configuration, bsePixelSizeInMicrons, currentMnFwhmKv, edsPixelSizeMicrons, bsegrayscaleThreshold, bseDwellTimeInMicroseconds, edsDwellTimeInMilliseconds, 0, 0, 0, 0, 0);
                tileSet.MeasurementMode = measurementModesParsed;
            }
            // On the create path this is a second save, while on the update path it is the only
            // one that persists the changed fields.
            context.SaveChanges();
        }

        public void SaveTileAcquisitionResults(Guid tileSetGuid, DateTime acquistionStartTime,
            double totalAcquisitionTimeInSeconds, int xRaysCollected,
            AcquisitionPerformance acquisitionPerformanceData,
            SegmentationSettings segmentationSettings,
            ScanMap scanMap = null
        )
        {
            if (context == null)
            {
                throw new NullReferenceException($"You must call 'Initialize' before calling 'SaveTileAcquisitionResults'");
            }

            // Requires CreateOrUpdateTileSetEntry to have run for this guid, since the totals
            // below are added to that entry.
            var tileSet = context.TileSets.FirstOrDefault(ts => ts.Id == tileSetGuid);

            if (tileSet == null)
            {
                throw new InvalidOperationException($"Cannot finalize tile set entry as no tile set entry has been made for tile set guid {tileSetGuid}");
            }

            // The start time comes from the first tile only, and later tiles add to the elapsed
            // time instead.
            if (tileSet.MeasurementStartTime == null)
            {
                tileSet.MeasurementStartTime = acquistionStartTime;
            }

            tileSet.ElapsedAcquisitionTime += totalAcquisitionTimeInSeconds;

            // -1 is treated as nothing counted yet: -1 with 500 collected gives 500, while 300
            // with 200 collected also gives 500.
            var total = tileSet.PixelsXrayed;
            if (total == -1)
            {
                total = 0;
            }

            total += xRaysCollected;
            tileSet.SetPixelsXrayed(total);
            // One performance record is added on each call, so metrics pile up per tile while
            // segmentation settings are replaced.
            context.AcquisitionPerformanceMetrics.Add(acquisitionPerformanceData);

            AddOrReplaceSegmentationSettings(segmentationSettings);

            context.SaveChanges();
        }

        /// <summary>
        /// Removes every existing segmentation settings row and adds the given one, and the
        /// caller's SaveChanges commits both steps, so one row remains afterwards.
        /// </summary>
        private void AddOrReplaceSegmentationSettings(SegmentationSettings segmentationSettings)
        {
            if (context.AcquisitionSegmentationSettings.Any())
            {
                foreach (var setting in context.AcquisitionSegmentationSettings)
                {
                    context.AcquisitionSegmentationSettings.Remove(setting);
                }
            }

            context.AcquisitionSegmentationSettings.Add(segmentationSettings);
        }

        // 64k pages allow for fewer internal page manipulation in an sqlite database (https://www.sqlite.org/pgszchng2016.html)
        public void Initialize()
        {
            // This check runs outside the lock and refuses to open a second context while a writer
            // from an earlier Initialize is still held.
            if (batchAcquisitionWriter != null)
            {
                throw new InvalidOperationException($"Attempted to initialize for {workspace} but a previous instance is still initialized. Ensure you call 'RollBack' or 'CloseAndSave' first");
            }

            lock (resourceCheckLock)
            {
                using (Log.Performance($"Create xray db for tileset in workspace {workspace}"))
                {
                    // The workspace's measurement database is migrated to the latest schema before
                    // any context connects, so the raw SQL settings and the batch writer act on
                    // the migrated schema.
                    var contextFactory = xRayDbContextFactoryFactory.CreateFactoryForEmptyMeasurementDb(workspace);
                    contextFactory.MigrateToLatest();
                    context = contextFactory.Connect();
                    ApplyJournalModeToDatabase(context);
                    batchAcquisitionWriter = context.BatchAcquisitionWriter;
                    // Set last, so Dispose sees an open handle only after every step above has
                    // succeeded.
                    resourceHandleOpen = true;
                }
            }
        }

        public void Rollback()
        {
            using (Log.Performance($"Rollback tile transaction {workspace}"))
            {
                Log.Info($"Rolling back tile transaction.");
                // Only the batch writer is rolled back. Changes already committed through
                // context.SaveChanges stay, and the context and writer fields keep their values,
                // so CloseAndSave is still needed afterwards.
                batchAcquisitionWriter?.Rollback();
            }
        }

        /// <summary>
        /// Close the database connection for the current tile.
        /// </summary>
        public void CloseAndSave()
        {
            lock (resourceCheckLock)
            {
                using (Log.Performance($"CloseDatabaseForTileset {workspace}"))
                {
                    // The writer is disposed before the context it came from. Both calls are
                    // null-conditional, so calling this without Initialize only releases the locks
                    // and clears the flag.
                    batchAcquisitionWriter?.Dispose();
                    context?.Dispose();
                    context = null;
                    batchAcquisitionWriter = null;
                    Log.Info($"Database context disposed.");
                    // Runs even when this instance opened nothing, since ReleaseXrayDatabaseLocks
                    // is a static call on XRayDbContextFactory.
                    XRayDbContextFactory.ReleaseXrayDatabaseLocks();
                    resourceHandleOpen = false;
                }
            }
        }

        /// <summary>
        /// Opens the context's own connection if it is closed, so the raw commands run on the
        /// connection the context uses, then executes the three RawSql statements in sequence on
        /// one command object.
        /// </summary>
        private static void ApplyJournalModeToDatabase(IXRayDbContext context)
        {
            // perform PRAGMA  JOURNAL_MODE=DELETE to avoid writing WAL files and causing a files lock
            if (context.DbConnection.State == ConnectionState.Closed)
            {
                context.DbConnection.Open();
            }

            using (var command = context.DbConnection.CreateCommand())
            {
                command.CommandText = RawSql.EnableDeleteJournal;
                command.ExecuteNonQuery();
                
                command.CommandText = RawSql.PageSize64k;
                command.ExecuteNonQuery();
                
                command.CommandText = RawSql.UseSynchronousDatabaseCommit;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Throws while the handle is still open and leaves Disposed false, so a later call after
        /// CloseAndSave can still succeed. It releases no resources itself.
        /// </summary>
        public void Dispose()
        {
            if (!Disposed)
            {
                lock (resourceCheckLock)
                {
                    if (resourceHandleOpen)
                    {
                        throw new InvalidOperationException($"Managed resources within database not disposed of properly!");
                    }
                }

                Disposed = true;
            }
        }
    }
}
