// Stand-in for the NanoMineral measurement records: measured points, element quantifications, tile sets,
// acquisition performance, element colours and segmentation settings, as the measurement database stores them.
using System;
using System.Drawing;

namespace Fei.Applications.NanoMineral.BasicTypes.Models
{
    /// <summary>An X-ray position of a tile with the region it represents (mask [y, x, 0] within the region, null = all).</summary>
    public class MeasuredPoint
    {
        private MeasuredPoint()
        {
        }

        /// <summary>Database row id (set by the database).</summary>
        public long Id { get; set; }
        public Guid TileSetId { get; set; }
        public Point TilePosition { get; private set; }
        public Point Position { get; private set; }
        public Rectangle RepresentedRegion { get; private set; }
        public byte[,,] RepresentedRegionMask { get; private set; }
        public int? ParticleId { get; private set; }
        /// <summary>Index of the point's spectrum in the X-ray file.</summary>
        public int SpectrumId { get; private set; }
        public double LiveTime { get; private set; }
        public double RealTime { get; private set; }
        public bool IsLongAcquisition { get; set; }

        public static MeasuredPoint CreateNew(Point tilePosition, Point position, Rectangle representedRegion,
            byte[,,] representedRegionMask, int? particleId, int spectrumId, double liveTime, double realTime)
        {
            return CreateNew(Guid.Empty, tilePosition, position, representedRegion, representedRegionMask, particleId, spectrumId, liveTime, realTime);
        }

        public static MeasuredPoint CreateNew(Guid tileSetId, Point tilePosition, Point position, Rectangle representedRegion,
            byte[,,] representedRegionMask, int? particleId, int spectrumId, double liveTime, double realTime)
        {
            if (representedRegionMask != null
                && (representedRegionMask.GetLength(0) != representedRegion.Height || representedRegionMask.GetLength(1) != representedRegion.Width))
            {
                throw new ArgumentException("The mask must have the size of the represented region", nameof(representedRegionMask));
            }

            return new MeasuredPoint
            {
                TileSetId = tileSetId,
                TilePosition = tilePosition,
                Position = position,
                RepresentedRegion = representedRegion,
                RepresentedRegionMask = representedRegionMask,
                ParticleId = particleId,
                SpectrumId = spectrumId,
                LiveTime = liveTime,
                RealTime = realTime
            };
        }
    }

    /// <summary>Concentration (weight fraction, 0..1) of an element (atomic number) at a measured point.</summary>
    public class QuantifiedElement
    {
        public QuantifiedElement(MeasuredPoint measuredPoint, int element, double concentration)
        {
            MeasuredPoint = measuredPoint;
            Element = element;
            Concentration = concentration;
        }

        public long Id { get; set; }
        public MeasuredPoint MeasuredPoint { get; }
        public int Element { get; }
        public double Concentration { get; }
    }

    /// <summary>The acquisition settings and totals of a dataset's tiles.</summary>
    public class TileSet
    {
        public enum MeasurementModes
        {
            Unknown,
            Grid,
            PseudoPeak
        }

        public TileSet(Guid id, ISemConfiguration configuration, double bsePixelSize, double currentMnFwhmKv, double edsPixelSize,
            double bseGrayscaleThreshold, double bseDwellTimeMicroseconds, double edsDwellTimeMilliseconds,
            double stageX, double stageY, double stageZ, double stageRotation, double stageTilt)
        {
            Id = id;
            Update(configuration, bsePixelSize, currentMnFwhmKv, edsPixelSize, bseGrayscaleThreshold, bseDwellTimeMicroseconds,
                edsDwellTimeMilliseconds, stageX, stageY, stageZ, stageRotation, stageTilt);
        }

        public Guid Id { get; }
        public SystemConfiguration Configuration { get; private set; }
        public double BsePixelSize { get; private set; }
        public double CurrentMnFwhmKv { get; private set; }
        public double EdsPixelSize { get; private set; }
        public double BseGrayscaleThreshold { get; private set; }
        public double BseDwellTimeMicroseconds { get; private set; }
        public double EdsDwellTimeMilliseconds { get; private set; }
        public double StageX { get; private set; }
        public double StageY { get; private set; }
        public double StageZ { get; private set; }
        public double StageRotation { get; private set; }
        public double StageTilt { get; private set; }
        public MeasurementModes MeasurementMode { get; set; }
        public DateTime? MeasurementStartTime { get; set; }
        public double ElapsedAcquisitionTime { get; set; }
        /// <summary>X-rays acquired over all tiles; -1 before the first tile.</summary>
        public long PixelsXrayed { get; private set; } = -1;

        public void Update(ISemConfiguration configuration, double bsePixelSize, double currentMnFwhmKv, double edsPixelSize,
            double bseGrayscaleThreshold, double bseDwellTimeMicroseconds, double edsDwellTimeMilliseconds,
            double stageX, double stageY, double stageZ, double stageRotation, double stageTilt)
        {
            Configuration = new SystemConfiguration(configuration);
            BsePixelSize = bsePixelSize;
            CurrentMnFwhmKv = currentMnFwhmKv;
            EdsPixelSize = edsPixelSize;
            BseGrayscaleThreshold = bseGrayscaleThreshold;
            BseDwellTimeMicroseconds = bseDwellTimeMicroseconds;
            EdsDwellTimeMilliseconds = edsDwellTimeMilliseconds;
            StageX = stageX;
            StageY = stageY;
            StageZ = stageZ;
            StageRotation = stageRotation;
            StageTilt = stageTilt;
        }

        public void SetPixelsXrayed(long pixelsXrayed)
        {
            if (pixelsXrayed < -1)
            {
                throw new ArgumentOutOfRangeException(nameof(pixelsXrayed));
            }

            PixelsXrayed = pixelsXrayed;
        }
    }

    /// <summary>Maps an external (host) tile set id to the database's tile set id.</summary>
    public class TileSetIdLookup
    {
        public TileSetIdLookup(Guid externalId, Guid tileSetId)
        {
            ExternalId = externalId;
            TileSetId = tileSetId;
        }

        public Guid ExternalId { get; }
        public Guid TileSetId { get; }
    }
}

namespace Fei.Applications.NanoMineral.BasicTypes.Models.AcquisitionPerformance
{
    /// <summary>Timings and X-ray counts of one tile's acquisition.</summary>
    public class AcquisitionPerformance
    {
        public Guid TileSetId { get; private set; }
        public Point Tile { get; private set; }
        public double ParticleSplitTime { get; private set; }
        public double GrainProcessTime { get; private set; }
        public double BaseCountProcessingSeconds { get; private set; }
        public double LongCountProcessingSeconds { get; private set; }
        public int BaseCountXrays { get; private set; }
        public int LongCountXrays { get; private set; }
        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }

        public static AcquisitionPerformance CreateNew(Guid tileSetId, Point tile, double particleSplitTime, double grainProcessTime,
            double baseCountProcessingSeconds, double longCountProcessingSeconds, int baseCountXrays, int longCountXrays,
            DateTime startTime, DateTime endTime)
        {
            return new AcquisitionPerformance
            {
                TileSetId = tileSetId,
                Tile = tile,
                ParticleSplitTime = particleSplitTime,
                GrainProcessTime = grainProcessTime,
                BaseCountProcessingSeconds = baseCountProcessingSeconds,
                LongCountProcessingSeconds = longCountProcessingSeconds,
                BaseCountXrays = baseCountXrays,
                LongCountXrays = longCountXrays,
                StartTime = startTime,
                EndTime = endTime
            };
        }
    }
}

namespace Fei.Applications.NanoMineral.BasicTypes.Models.Colour
{
    /// <summary>The palette colour of an element (atomic number).</summary>
    public class ElementColour
    {
        public ElementColour(int atomicNumber, Color colour)
        {
            AtomicNumber = atomicNumber;
            Colour = colour;
        }

        public int AtomicNumber { get; }
        public Color Colour { get; }
    }
}

namespace Nano.BasicTypes.Models.SegmentationSettings
{
    /// <summary>The segmentation algorithms and settings (serialised) a tile set was acquired with.</summary>
    public class SegmentationSettings
    {
        public Guid TileSetId { get; private set; }
        public string ParticleSplitterAlgorithm { get; private set; }
        public string GrainSegmentationAlgorithm { get; private set; }
        public string SampleSegmentationSettings { get; private set; }

        public static SegmentationSettings CreateNew(Guid tileSetId, string particleSplitterAlgorithm, string grainSegmentationAlgorithm,
            string sampleSegmentationSettings)
        {
            return new SegmentationSettings
            {
                TileSetId = tileSetId,
                ParticleSplitterAlgorithm = particleSplitterAlgorithm,
                GrainSegmentationAlgorithm = grainSegmentationAlgorithm,
                SampleSegmentationSettings = sampleSegmentationSettings
            };
        }
    }
}
