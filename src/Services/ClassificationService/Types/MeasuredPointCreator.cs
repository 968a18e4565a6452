/*
 * Turns a collected X-ray spectrum and its location into a new MeasuredPoint for the given tile
 * and spectrum id. The position, represented region and mask come from the location, and the
 * timing comes from the spectrum.
 */
using Fenvaza.Bruker.Services.AcquisitionService.Types;
using Fei.Applications.NanoMineral.BasicTypes.Models;

namespace Fenvaza.Bruker.Services.ClassificationService.Types
{
    public class MeasuredPointCreator: IMeasuredPointCreator
    {
        public MeasuredPoint CreateMeasuredPointFromXray(ISpectrumAndLocation collectedXRay, System.Drawing.Point tile, int spectrumId)
        {
            var point = collectedXRay.Location.XRayCoordinate;
            var spectrum = collectedXRay.Spectrum;
            
            var location = collectedXRay.Location;

            var tilePosition = tile;
            var xrayPosition = point;
            var representedRegion = location.RepresentedRegion;
            var representedRegionMask = location.RepresentedRegionMask;
            var id = spectrumId;
            // A spectrum with no live time or real time gives 0 for that value rather than
            // failing.
            var liveTime = spectrum.LiveTime.GetValueOrDefault();
            var realTime = spectrum.RealTime.GetValueOrDefault();

            return MeasuredPoint.CreateNew(
                tilePosition,
                xrayPosition,
                representedRegion,
                representedRegionMask,
                null,
                id,
                liveTime,
                realTime);
        }
    }
}
