/*
 * Builds a scan map that combines one X-ray spot per large grain with a regular grid over the
 * remaining grain area. CreateScanMap first runs GrainFinder. As each fragment's grains arrive
 * through its event, grains at or above the set size become centroid spots (published at once
 * through NewXRayLocations), and smaller grains are painted white onto the gridded-grains image.
 * That image is then given to GridCreator, whose locations are appended after the centroid spots.
 * The event handler depends on fields that CreateScanMap and FindCentroidLocations set before
 * grain finding starts: scanMapSettings, gridGrainsImage and centroidScanMap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using ClassifiedResult.Interface.Particles;
using Fenvaza.Bruker.Common;
using Fenvaza.Bruker.Services.LoggingService;
using ImageProcessing.ParticleProcessing;
using OpenCvSharp;

namespace Fenvaza.Bruker.Services.ScanMapService.ScanStrategies.HybridScanMapStrategy
{
    public class HybridScanMapStrategy : IScanMapStrategy
    {
        private readonly GrainFinder grainFinder;
        private readonly GridCreator gridCreator;
        private ScanMapSettings scanMapSettings;
        private List<XRayLocation> gridLocations;
        private ScanMap centroidScanMap;
        private ScanMapImage gridGrainsImage;
        
        public event EventHandler EstimatedXRayCountChanged;
        
        /// <summary>
        /// The handlers are attached once here and run during FindGrains, on the thread that called
        /// CreateScanMap.
        /// </summary>
        public HybridScanMapStrategy()
        {
            grainFinder = new GrainFinder();
            gridCreator = new GridCreator();
            grainFinder.onNewParticleFragment += GrainFinder_onNewParticleFragment;
            grainFinder.EstimatedXRayCountChanged += GrainFinder_EstimatedXRayCountChanged;
        }

        /// <summary>
        /// Re-raises the event with this strategy as sender; readers of EstimatedXRayCount then
        /// also get the grid spots added.
        /// </summary>
        private void GrainFinder_EstimatedXRayCountChanged(object sender, EventArgs e)
        {
            EstimatedXRayCountChanged?.Invoke(this, EventArgs.Empty);
        }

        public ScanMap CreateScanMap(Bitmap fieldImage, ScanMapSettings scanMapSettings, CancellationToken cancellationToken, IProgress<string> progress = null)
        {
            // Reset on each call, so until the grid is built the estimate is just the grain
            // estimate.
            gridLocations = new List<XRayLocation>();
            var scanMap = new ScanMap();
            this.scanMapSettings = scanMapSettings;

            var imageSize = new OpenCvSharp.Size(fieldImage.Width, fieldImage.Height);
            var grainsImage = new ScanMapImage("Grain Map", imageSize, true);
            gridGrainsImage = new ScanMapImage("Gridded Grains", imageSize,false);
            var gridImage = new ScanMapImage("Grid Map", imageSize, true);
            
            // Must run before the grid step, because this call paints the small grains into
            // gridGrainsImage, and the grid is built from that image.
            centroidScanMap = FindCentroidLocations(fieldImage, scanMapSettings, cancellationToken, grainsImage, gridGrainsImage);
            var gridScanMap = FindGridLocations(gridGrainsImage, scanMapSettings, cancellationToken);
            gridLocations.AddRange(gridScanMap.Locations);
            
            // Grid spots are published as one batch here, while centroid spots were published
            // fragment by fragment during grain finding.
            NewXRayLocations?.Invoke(this, new EventArgs<List<XRayLocation>>(gridLocations));
            EstimatedXRayCountChanged?.Invoke(this, EventArgs.Empty);
            gridImage.DrawXraySpots(gridScanMap.Locations);

            // The centroid spots come first, followed by the grid spots.
            scanMap.Locations.AddRange(centroidScanMap.Locations);
            scanMap.Locations.AddRange(gridScanMap.Locations);
            scanMap.ScanMapImages.Add(grainsImage);
            scanMap.ScanMapImages.Add(gridGrainsImage);
            scanMap.ScanMapImages.Add(gridImage);
            scanMap.ParticlesSeparationParams = centroidScanMap.ParticlesSeparationParams;
            
            Log.Info($"[Hybrid scan map strategy] Created {scanMap.Locations.Count} scan locations");

            return scanMap;
        }
        
        /// <summary>
        /// Drops a large grain's spot if an existing centroid spot has the same coordinate; this
        /// check scans the whole list for each grain. The event is raised even when no new spot was
        /// added.
        /// </summary>
        private void GrainFinder_onNewParticleFragment(object sender, EventArgs<Tuple<IParticleFragment<byte>, List<GrainRegion>>> e)
        {
            var list = new List<XRayLocation>();
            foreach (var grain in e.Data.Item2)
            {
                var isGrainLargeEnough = grainFinder.IsGrainLargeEnough(grain, scanMapSettings.GrainSizeInMicrons);
                if (isGrainLargeEnough)
                {
                    var xRayLocation = grainFinder.GetXRayLocationForGrain(e.Data.Item1, grain);
                    if (centroidScanMap.Locations.All(x => x.XRayCoordinate != xRayLocation.XRayCoordinate))
                    {
                        list.Add(xRayLocation);
                        centroidScanMap.Locations.Add(xRayLocation);
                    }
                }
                else
                {
                    // Grains below the set size are marked in the gridded-grains image so that the
                    // grid covers them instead.
                    gridGrainsImage.DrawGrainRegionWhite(grain, e.Data.Item1);
                }
            }

            NewXRayLocations?.Invoke(this, new EventArgs<List<XRayLocation>>(list));
        }
        
        public event EventHandler<EventArgs<List<XRayLocation>>> NewXRayLocations;

        /// <summary>
        /// The grain estimate plus the grid spots already created in the current run.
        /// </summary>
        public int EstimatedXRayCount => grainFinder.EstimatedXRayCount + gridLocations.Count;

        /// <summary>
        /// Large grains are only drawn here in random colours; their spots are added by
        /// GrainFinder_onNewParticleFragment while FindGrains runs. Passing false means
        /// segmentation uses only the configured minimum size, and the size filter is applied
        /// afterwards.
        /// </summary>
        private ScanMap FindCentroidLocations(
            Bitmap fieldImage, 
            ScanMapSettings scanMapSettings, 
            CancellationToken cancellationToken, 
            ScanMapImage centroidImage, 
            ScanMapImage gridGrainsImage)
        {
            // Assigned to the field before FindGrains, so the event handler adds its spots to this
            // map.
            var scanMap = centroidScanMap = new ScanMap();
            
            var foundGrains = grainFinder.FindGrains(fieldImage, scanMapSettings, false, cancellationToken);

            foreach (var fragment in foundGrains.FragmentsAndGrainsLut.Keys)
            {
                foreach (var grain in foundGrains.FragmentsAndGrainsLut[fragment])
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (grainFinder.IsGrainLargeEnough(grain, scanMapSettings.GrainSizeInMicrons))
                    {
                        centroidImage.DrawGrainRegionRandomColor(grain, fragment);
                    }
                }
            }

            scanMap.ScanMapImages.Add(centroidImage);
            scanMap.ParticlesSeparationParams = foundGrains.ParticlesSeparationParams;

            return scanMap;
        }

        private ScanMap FindGridLocations(ScanMapImage gridGrainsImage, ScanMapSettings scanMapSettings, CancellationToken cancellationToken)
        {
            var scanMapGrid = new ScanMap();
            
            // The image is copied through a memory stream into a Bitmap for GridCreator; both are
            // disposed once the locations are created.
            using (var ms = gridGrainsImage.Image.ToMemoryStream())
            using (var bitmap = new Bitmap(ms))
                scanMapGrid.Locations = gridCreator.CreateGridLocations(bitmap, scanMapSettings, cancellationToken);
            
            scanMapGrid.ScanMapImages.Add(gridGrainsImage);

            return scanMapGrid;
        }
    }
}
