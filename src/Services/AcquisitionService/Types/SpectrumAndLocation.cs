/*
 * Wraps a processing spectrum with the location it was measured at, and can merge a second
 * spectrum into it. CreateSpectrumWithLocation converts a collected X-ray through the spectrum
 * factory. AddSpectrumCounts replaces the spectrum with a new one that holds both sets of counts
 * and times.
 */
using System;
using System.Linq;
using Fenvaza.Bruker.Common;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;
using Nano.Utils.Common.ArrayHelpers;
using Fei.Applications.NanoMineral.BasicTypes;
using Fenvaza.Bruker.Common.XRayProcessing;

namespace Fenvaza.Bruker.Services.AcquisitionService.Types
{
    public class SpectrumAndLocation : ISpectrumAndLocation
    {
        public ISpectrum Spectrum { get; private set; }
        public XRayLocation Location { get; private set; }


        /// <summary>
        /// Channel lists must match in length. Counts are combined on array copies, so neither
        /// input list is altered. Live and real times are summed, with a missing value counted as
        /// zero: 1.5 s plus none gives 1.5 s.
        /// </summary>
        public void AddSpectrumCounts(ISpectrum other, IMeasuredSpectrumFactory meauredSpectrumFactory)
        {
            if (Spectrum.ChannelCounts.Count != other.ChannelCounts.Count)
            {
                throw new ArgumentException("Must have identical channel counts");
            }

            var currentChannelCounts = Spectrum.ChannelCounts.ToArray();
            var otherChannelCounts = other.ChannelCounts.ToArray();
            currentChannelCounts.ElementWiseAdd(otherChannelCounts);

            var summedSpectrum = meauredSpectrumFactory.Create(currentChannelCounts,
                Spectrum.LiveTime.GetValueOrDefault() + other.LiveTime.GetValueOrDefault(),
                Spectrum.RealTime.GetValueOrDefault() + other.RealTime.GetValueOrDefault());

            Spectrum = summedSpectrum;
        }

        public static ISpectrumAndLocation CreateSpectrumWithLocation(CollectedXRay xray, IMeasuredSpectrumFactory spectrumFactory)
        {
            return new SpectrumAndLocation
            {
                Location = xray.XRayLocation,
                Spectrum = spectrumFactory.Create(xray.Spectrum.ChannelData.AsLongArray(), xray.Spectrum.LifeTime,
                    xray.Spectrum.RealTime)
            };
        }

        /// <summary>
        /// Wraps the given objects directly, with no factory conversion.
        /// </summary>
        [Obsolete]
        public static SpectrumAndLocation CreateForUnitTest(ISpectrum spectrum, XRayLocation location)
        {
            return new SpectrumAndLocation { Location = location, Spectrum = spectrum };
        }
    }
}
