/*
 * Pairs each collected spectrum with the X-ray location at the same index, after copying
 * calibration from an initial spectrum. The constructor rejects lists of different lengths,
 * converts the dwell time to milliseconds, and mutates the given spectrum objects in place.
 * Spectra that report no real time get the dwell time as both their real and life times.
 */
using BrukerService.Interface.Types;
using Fenvaza.Bruker.Services.AcquisitionService.Types;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenvaza.Bruker.Common
{
    /// <summary>
    /// Class to wrap data collected and allow it to be processed in a batch.
    /// </summary>
    public class ProcessingBatch
    {
        /// <summary>
        /// Holds the spectra in the same order as the input lists, with index i pairing spectra[i]
        /// with xRayLocations[i].
        /// </summary>
        public IReadOnlyList<CollectedXRay> SpectraWithXrayLocation { get; }

        public int Count { get { return SpectraWithXrayLocation.Count; } }

        /// <summary>
        /// This property is not set by the constructor and stays zero until a caller assigns it.
        /// </summary>
        public TimeSpan TileAcquisitionTime { get; set; }

        public ProcessingBatch(
            List<XRayLocation> xRayLocations,
            List<XRaySpectrum> spectra,
            XRaySpectrum initialXRaySpectrum,
            double dwellTimeInSeconds)
        {
            // The check runs before any spectrum is touched, so a mismatch leaves the inputs
            // unmodified.
            if (xRayLocations.Count != spectra.Count)
            {
                throw new
                    ArgumentException($"The number of spectra does not match the number of xray locations ({spectra.Count} vs {xRayLocations.Count});");
            }

            SpectraWithXrayLocation = PackSpectraAndPosition(
                xRayLocations,
                spectra,
                initialXRaySpectrum,
                Convert.ToInt32(dwellTimeInSeconds * 1000));
        }

        private static List<CollectedXRay> PackSpectraAndPosition(
            List<XRayLocation> xRayLocations,
            List<XRaySpectrum> spectra,
            XRaySpectrum initialXRaySpectrum,
            int dwellTimeMs)
        {
            var spectraWithXrayLocations = new List<CollectedXRay>(xRayLocations.Count);

            for (int i = 0; i < xRayLocations.Count; i++)
            {
                // The caller's spectrum objects are changed directly, not copied.
                CopySpectrumHeaderInfoFromCache(spectra[i], initialXRaySpectrum, dwellTimeMs);
                spectraWithXrayLocations.Add(new CollectedXRay(spectra[i], xRayLocations[i]));
            }

            return spectraWithXrayLocations;
        }

        private static void CopySpectrumHeaderInfoFromCache(XRaySpectrum spectrum, XRaySpectrum initialXRaySpectrum, int dwellTimeMs)
        {
            // With a null initial spectrum nothing is copied, and even a zero real time is left as
            // it is.
            if (initialXRaySpectrum != null)
            {
                spectrum.CalibrationAbs = initialXRaySpectrum.CalibrationAbs;
                spectrum.CalibrationLin = initialXRaySpectrum.CalibrationLin;
                spectrum.SigmaAbs = initialXRaySpectrum.SigmaAbs;
                spectrum.SigmaLin = initialXRaySpectrum.SigmaLin;

                // Only a spectrum with zero real time is changed; both its real time and life time
                // get the dwell time, e.g. 250.
                if (spectrum.RealTime == 0)
                {
                    spectrum.RealTime = dwellTimeMs;
                    spectrum.LifeTime = dwellTimeMs;
                }

                spectrum.ChannelOffset = initialXRaySpectrum.ChannelOffset;
            }
        }
    }
}
