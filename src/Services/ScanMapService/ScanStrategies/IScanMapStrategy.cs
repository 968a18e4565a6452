/*
 * Strategy contract for building a scan map from a field image, with cancellation and optional
 * segmentation settings and progress. Events report lists of new X-ray locations and changes in
 * the estimated X-ray count.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Fenvaza.Bruker.Common;

namespace Fenvaza.Bruker.Services.ScanMapService.ScanStrategies
{
    public interface IScanMapStrategy
    {
        ScanMap CreateScanMap(
            Bitmap fieldImage,
            ScanMapSettings scanMapSettings,
            CancellationToken cancellationToken,
            ImageProcessing.SampleSegmentation.SampleSegmentationSettings sampleSegmentationSettings = null,
            System.IProgress<string> progress = null);

        event System.EventHandler<EventArgs<List<XRayLocation>>> NewXRayLocations;
        int EstimatedXRayCount { get; }
        event System.EventHandler EstimatedXRayCountChanged;
    }
}
