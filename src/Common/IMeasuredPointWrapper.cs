/*
 * Read-only view of one measured point: its spectrum, live and real times, pixel position, the
 * image region it stands for, and its X-ray location.
 */
using System.Drawing;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.Models;

namespace Fenvaza.Bruker.Common
{
    public interface IMeasuredPointWrapper
    {
        MeasuredPoint MeasuredPoint { get; }

        ISpectrum Spectrum { get; }

        double LiveTime { get; }

        double RealTime { get; }

        Rectangle RepresentedRegion { get; }

        Point Position { get; }

        XRayLocation XRayLocation { get; }
    }
}
