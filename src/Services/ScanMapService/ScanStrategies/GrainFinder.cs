/*
 * Finds particles in a grayscale field image, splits each particle into grain regions, and reports
 * them while it works. FindGrains turns the bitmap into an 8-bit gray tile and asks the particle
 * dataset for fragments brighter than the background level. It then segments each fragment into
 * grains, raising onNewParticleFragment for each fragment that has grains and updating Progress
 * and a running estimate of the total grain count. Callers then pass the grains they receive to
 * GetXRayLocationForGrain and IsGrainLargeEnough. The estimate queue is reset at the start of each
 * FindGrains call and replaced by the exact grain count at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using ClassifiedResult.Interface;
using ClassifiedResult.Interface.Particles;
using ClassifiedResult.Types.Particles;
using Emgu.CV;
using Emgu.CV.Structure;
using Fenvaza.Bruker.Common;
using Fenvaza.Bruker.Services.ConfigurationService;
using Fenvaza.Bruker.Services.LoggingService;
using ImageProcessing.MaskProcessing;
using ImageProcessing.ParticleProcessing;
using EventArgs = System.EventArgs;

namespace Fenvaza.Bruker.Services.ScanMapService.ScanStrategies
{
    public class GrainFinder
    {
        private readonly GrainSegmentationHelper grainSegmentationHelper;
        private readonly IParticulateTileData particulateTileData;
        private readonly ICentroidFactory centroidFactory;

        private IConfigurationService configurationService => FenvazaServices.Get<IConfigurationService>();

        /// <summary>
        /// Sliding window of recent grain-count estimates, kept to at most ten by the setter; the
        /// 11 is only the starting capacity.
        /// </summary>
        private Queue<int> estimatedXRayCounts = new Queue<int>(11);

        public event EventHandler EstimatedXRayCountChanged;

        /// <summary>
        /// The getter returns the average of the stored samples, truncated to int, or 0 when none
        /// are stored; e.g. samples 40, 50 and 61 give (int)50.33 = 50. Setting appends a sample
        /// instead of replacing the value, and every set raises EstimatedXRayCountChanged.
        /// </summary>
        public int EstimatedXRayCount
        {
            get
            {
                return estimatedXRayCounts.Any()
                    ? (int)estimatedXRayCounts.ToList().Average()
                    : 0;
            }
            set
            {
                estimatedXRayCounts.Enqueue(value);
                // The eleventh enqueue drops the oldest sample, so the average only covers the
                // last ten estimates.
                if (estimatedXRayCounts.Count > 10)
                    estimatedXRayCounts.Dequeue();
                EstimatedXRayCountChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The same fragment factory instance is given to both the dataset and the splitter
        /// factory.
        /// </summary>
        public GrainFinder()
        {
            var particleFragmentFactory = new ParticleFragmentFactory();
            particulateTileData = new ParticulateTileDataset(
                particleFragmentFactory,
                new ParticleFactory(),
                new ParticleSplitterFactory(particleFragmentFactory));

            grainSegmentationHelper = new GrainSegmentationHelper();
            centroidFactory = new CentroidFactory();
        }

        /// <summary>
        /// useSetGrainSize raises the segmentation threshold to the larger of the configured
        /// minimum and the settings grain size, but particle detection always uses the configured
        /// minimum. Cancellation is checked before detection and once per fragment, throwing
        /// OperationCanceledException.
        /// </summary>
        public FoundGrainsResults FindGrains(
            Bitmap fieldImage,
            ScanMapSettings scanMapSettings,
            bool useSetGrainSize,
            CancellationToken cancellationToken,
            IProgress<string> progress = null)
        {
            // Starts a fresh window so that estimates left from an earlier call do not enter this
            // call's average.
            estimatedXRayCounts = new Queue<int>(11);
            if (progress != null)
                progress.Report("Looking for particles...");
            
            var fragmentAndGrainLut = new Dictionary<IParticleFragment<byte>, List<GrainRegion>>();
            var minGrainSize = configurationService.MinimumGrainSizeInMicrons;
            var currMinGrainSize = minGrainSize;
            if (useSetGrainSize)
                currMinGrainSize = Math.Max(currMinGrainSize, scanMapSettings.GrainSizeInMicrons);
            var fieldSize = scanMapSettings.Resolution;
            var pixelsPerMicron = scanMapSettings.PixelsPerMicron;
            var backgroundBse = scanMapSettings.BackgroundBse;
            var micronsPerPixel = 1.0 / pixelsPerMicron;
            // The tile id is random, seeded from the millisecond part of the clock, so there are
            // only 1000 possible seeds.
            var fieldId = (uint)new Random(DateTime.Now.Millisecond).Next();

            LogMessage($"fieldId = {fieldId}");
            // Scales the background level to the 0–255 gray range; it is truncated by the later
            // cast to short, e.g. 0.5 gives 127.5 and then 127.
            var backgroundBseRaw = backgroundBse * 255;
            LogMessage($"backgroundBseRaw = {backgroundBseRaw}");

            cancellationToken.ThrowIfCancellationRequested();

            IParticlesSeparationResult particleResult;
            // The tile reads pixels through a delegate over image.Data, so detection has to finish
            // inside these using blocks before the image is disposed.
            using (var image = fieldImage.ToImage<Gray, byte>())
            using (var tile = new ClassifiedResult.Interface.TileBase(
                       () => image.Data,
                       new ClassifiedResult.Id.TileId(fieldId),
                       0,
                       0,
                       image.Width,
                       image.Height,
                       micronsPerPixel,
                       new bool[4]))
            {
                // A configuration flag chooses the splitter algorithm. Both paths get the minimum
                // size converted to pixels, e.g. 5 µm at 2 pixels per micron gives 10.
                if (configurationService.UseNewParticlesSplitterAlgorithm)
                    particleResult = particulateTileData.FindParticleFragmentsAdvanced(
                        tile,
                        (short)backgroundBseRaw,
                        (int)(minGrainSize * pixelsPerMicron),
                        cancellationToken,
                        false);
                else
                    particleResult = particulateTileData.FindParticleFragments(
                        tile,
                        (short)backgroundBseRaw,
                        (int)(minGrainSize * pixelsPerMicron),
                        false);
            }

            LogMessage($"Particles found = {particleResult.ParticleFragments.Count}");
            LogMessage("Starting Grain search");

            var totalGrains = 0;
            var i = 0;
            Progress = 0;

            var totalPixelsConsumed = 0;

            // Progress and the estimate are weighted by foreground pixel area, not by the number
            // of fragments. If there are no fragments, the loop below never runs, so this zero
            // total is never used as a divisor.
            var totalPixelsToConsume = particleResult.ParticleFragments.Sum(particle =>
                particle.GetForegroundPixelCoordinates().Count());

            foreach (var particle in particleResult.ParticleFragments)
            {
                i++;
                cancellationToken.ThrowIfCancellationRequested();
                // The field width in microns is the pixel width divided by pixels per micron.
                var grains = grainSegmentationHelper.FindSimpleGrains(fieldImage, currMinGrainSize,
                    fieldSize.Width / pixelsPerMicron, particle).ToList();

                totalPixelsConsumed += particle.GetForegroundPixelCoordinates().Count();

                if (grains.Count > 0)
                {
                    // Only fragments with at least one grain are recorded in the lookup table and
                    // announced to subscribers.
                    fragmentAndGrainLut.Add(particle, grains);
                    onNewParticleFragment?.Invoke(this, new EventArgs<Tuple<IParticleFragment<byte>, List<GrainRegion>>>(
                        new Tuple<IParticleFragment<byte>, List<GrainRegion>>(particle, grains)));

                    totalGrains += grains.Count;

                    // Extrapolates the total from the share of area done so far, e.g. 30 grains
                    // after 25% of the pixels gives an estimate of 120.
                    var percentageConsumed = (double)totalPixelsConsumed / totalPixelsToConsume;
                    EstimatedXRayCount = (int)(totalGrains / percentageConsumed);
                }

                // Integer percent done, e.g. 333 of 1000 pixels gives 33; multiplying before
                // dividing keeps the result from collapsing to 0 before the end.
                var tempProgress = 100 * totalPixelsConsumed / totalPixelsToConsume;
                
                if (Progress != tempProgress)
                    Progress = tempProgress;
            }

            // Replaces the smoothed window with the exact total, so the getter now returns
            // totalGrains, and raises the event once.
            estimatedXRayCounts.Clear();
            estimatedXRayCounts.Enqueue(totalGrains);
            EstimatedXRayCountChanged?.Invoke(this, EventArgs.Empty);
            var result = new FoundGrainsResults(fragmentAndGrainLut, particleResult.ParticlesSeparationParams);
        
            LogMessage($"Grains found = {totalGrains}");
            return result;
        }
        
        /// <summary>
        /// Percent (0–100) of foreground pixels processed; it has no change notification, so
        /// callers must poll it.
        /// </summary>
        public int Progress { get; set; }

        /// <summary>
        /// Raised synchronously on the thread running FindGrains, before that fragment's progress
        /// update.
        /// </summary>
        public event EventHandler<EventArgs<Tuple<IParticleFragment<byte>, List<GrainRegion>>>> onNewParticleFragment;
        
        /// <summary>
        /// The centroid is found in grain-local coordinates and then offset by the grain's bounds
        /// within the fragment and by the fragment's position in the field; e.g. particle left 100,
        /// grain bounds left 5 and centroid x 3 give field x 108. The returned rectangle uses the
        /// same offsets.
        /// </summary>
        public XRayLocation GetXRayLocationForGrain(IParticleFragment<byte> particle, GrainRegion grain)
        {
            var xrayLocationRelativeToGrainArea = centroidFactory.FindInteriorCentroid(grain.Pixels, particle.BsePixels,
                new Size(grain.Width, grain.Height));
            var xrayLocation = new Point(
                particle.Left + grain.Bounds.Left + xrayLocationRelativeToGrainArea.X,
                particle.Top + grain.Bounds.Top + xrayLocationRelativeToGrainArea.Y);
            
            var grainBounds = new Rectangle
            {
                X = particle.Left + grain.Bounds.Left,
                Y = particle.Top + grain.Bounds.Top,
                Width = grain.Width,
                Height = grain.Height
            };

            return new XRayLocation(xrayLocation, grainBounds, grain.Pixels);
        }

        /// <summary>
        /// The size is whatever the caller passes; the callers shown pass the settings grain size
        /// in microns.
        /// </summary>
        public bool IsGrainLargeEnough(GrainRegion grain, double size)
        {
            return grainSegmentationHelper.IsGrainAboveSizeThreshold(grain, size);
        }

        private void LogMessage(string message)
        {
            Log.Info($"[GrainFinder] {message}");
        }
    }
}
