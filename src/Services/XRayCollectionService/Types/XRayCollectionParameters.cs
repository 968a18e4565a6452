using System.Collections.Generic;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;

namespace Fenvaza.Bruker.Services.XRayCollectionService.Types
{
    public class XRayCollectionParameters
    {
        /// <summary>
        /// the batch size of xray location requests that may be requested from the bruker x-ray spec instrument
        /// </summary>
        public int XRayBatchSize { get;  }
        /// <summary>
        /// a list of xray locations to be requested from the xray instrument
        /// </summary>
        public List<XRayLocation> XRayLocations { get; }
        /// <summary>
        /// XRay spectrum dwell time in seconds in which to collect the x-ray spectrum at each x-ray location.
        /// </summary>
        public double XRayDwellTime { get;  }

        /// <summary>
        /// Arguments are stored as given: the list is kept by reference, so later changes by the
        /// caller show here, and batch size and dwell time are not checked.
        /// </summary>
        public XRayCollectionParameters(List<XRayLocation> xRayLocations, int xRayBatchCollectionSize, double xRayDwellTime)
        {
            XRayLocations = xRayLocations;
            XRayBatchSize = xRayBatchCollectionSize;
            XRayDwellTime = xRayDwellTime;
        }
    }
}
