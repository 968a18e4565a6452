/*
 * Disposable contract for storing acquisition output. It saves measured points with their
 * quantified elements, creates or updates a tile set's settings entry, and saves a tile's
 * acquisition timing, performance and segmentation settings, with an optional scan map.
 * Initialize, Rollback and CloseAndSave manage the database's life, and Disposed reports whether
 * it has been disposed.
 */
using System;
using System.Collections.Generic;
using Fenvaza.Bruker.Services.ScanMapService;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using Fei.Applications.NanoMineral.BasicTypes.Models.AcquisitionPerformance;
using Nano.BasicTypes.Models.SegmentationSettings;

namespace Fenvaza.Bruker.Services.DatabaseService.Types
{
    public interface IDatabase : IDisposable
    {
        void SaveMeasuredPoints(ICollection<MeasuredPoint> measuredPoints, IEnumerable<QuantifiedElement> quantifications);

        void CreateOrUpdateTileSetEntry(Guid tileSetGuid,
            ISemConfiguration configuration, double bsePixelSizeInMicrons, double currentMnFwhmKv,
            double edsPixelSizeMicrons, double backgroundBseThreshold, double bseDwellTime, double edsDwellTime, string measurementMode);

        void SaveTileAcquisitionResults(
            Guid tileSetGuid,
            DateTime acquistionStartTime,
            double totalAcquisitionTimeInSeconds,
            int xRaysCollected,
            AcquisitionPerformance acquisitionPerformanceData,
            SegmentationSettings segmentationSettings,
            ScanMap scanMap = null);

        void Initialize();
        void Rollback();
        void CloseAndSave();
        bool Disposed { get; }
    }
}
