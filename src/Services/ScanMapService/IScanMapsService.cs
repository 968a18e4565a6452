/*
 * Internal contract that builds a scan map from an image, with cancellation and optional
 * segmentation settings and progress reporting. It raises events as lists of new X-ray locations
 * appear and as the estimated X-ray count changes.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Fenvaza.Bruker.Common;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;

namespace Fenvaza.Bruker.Services.ScanMapService
{
    internal interface IScanMapsService
    {
        ScanMap GetScanMap(
            Bitmap inputImage, 
            ScanMapSettings settings,
            CancellationToken cancellationToken,
            ImageProcessing.SampleSegmentation.SampleSegmentationSettings sampleSegmentationSettings = null,
            System.IProgress<string> progress = null);

        event System.EventHandler<EventArgs<List<XRayLocation>>> newXRayLocation;
        int EstimatedXRayCount { get; }
        event System.EventHandler EstimatedXRayCountChanged;
    }
}
