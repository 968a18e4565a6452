/*
 * Pairs a measured X-ray spectrum with the location it was taken at; both values are set once in
 * the constructor and exposed read-only.
 */
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;
using BrukerService.Interface.Types;

namespace Fenvaza.Bruker.Services.XRayCollectionService.Types
{
    public class CollectedXRay
    {
        public XRaySpectrum Spectrum { get; }
        public XRayLocation XRayLocation { get; }

        public CollectedXRay(XRaySpectrum spectrum, XRayLocation xRayLocation)
        {
            Spectrum = spectrum;
            XRayLocation = xRayLocation;
        }
    }
}
