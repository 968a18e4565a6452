/*
 * Immutable pairing of a measured X-ray spectrum with the location it was taken at, which
 * SpectrumAndLocation.CreateSpectrumWithLocation converts for processing.
 */
using BrukerService.Interface.Types;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;

namespace Fenvaza.Bruker.Services.AcquisitionService.Types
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
