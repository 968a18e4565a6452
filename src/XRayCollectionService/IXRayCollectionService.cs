using Fenvaza.Garvodor.Services.ScanMapService.ScanStrategies;
using Fenvaza.Garvodor.Services.XRayCollectionService.Types;
using System;
using System.Collections.Generic;

namespace Fenvaza.Garvodor.Services.XRayCollectionService
{
    public interface IXRayCollectionService
    {
        List<CollectedXRay> CollectXRays(XRayCollectionParameters xrayCollectionParameters);
        event EventHandler<CollectedXRay> XRayCollected;
    }
}
