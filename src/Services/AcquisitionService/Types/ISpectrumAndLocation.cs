/*
 * A spectrum paired with its X-ray location; counts from another spectrum can be added using a
 * spectrum factory.
 */
using Fenvaza.Bruker.Common;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;
using Fei.Applications.NanoMineral.BasicTypes;

namespace Fenvaza.Bruker.Services.AcquisitionService.Types
{
    public interface ISpectrumAndLocation
    {
        ISpectrum Spectrum { get; }
        XRayLocation Location { get; }
        void AddSpectrumCounts(ISpectrum other, IMeasuredSpectrumFactory meauredSpectrumFactory);
    }
}
