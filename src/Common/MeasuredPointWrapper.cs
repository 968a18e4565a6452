/*
 * Bundles a measured point with its spectrum and X-ray location.
 */
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using System.Drawing;

namespace Fenvaza.Bruker.Common
{
    public class MeasuredPointWrapper : IMeasuredPointWrapper
    {
        /// <summary>
        /// Each timing, region and position property reads through MeasuredPoint on every access,
        /// so a null point fails only when one of them is read.
        /// </summary>
        public MeasuredPoint MeasuredPoint { get; }
        public ISpectrum Spectrum { get; }
        // From MeasuredPoint
        public double LiveTime => MeasuredPoint.LiveTime;
        public double RealTime => MeasuredPoint.RealTime;
        public Rectangle RepresentedRegion => MeasuredPoint.RepresentedRegion;
        public Point Position => MeasuredPoint.Position;
        public XRayLocation XRayLocation { get; }

        public MeasuredPointWrapper(MeasuredPoint mp, ISpectrum spectrum, XRayLocation xRayLocation)
        {
            MeasuredPoint = mp;
            Spectrum = spectrum;
            XRayLocation = xRayLocation;
        }
    }
}
