/*
 * Contract for collecting X-rays from a parameter set; besides returning the full list it exposes
 * an event that carries a single collected X-ray.
 */
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;
using Fenvaza.Bruker.Services.XRayCollectionService.Types;
using System;
using System.Collections.Generic;

namespace Fenvaza.Bruker.Services.XRayCollectionService
{
    public interface IXRayCollectionService
    {
        List<CollectedXRay> CollectXRays(XRayCollectionParameters xrayCollectionParameters);
        event EventHandler<CollectedXRay> XRayCollected;
    }
}
