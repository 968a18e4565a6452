/*
 * Collects X-ray spectra at a list of locations through a Bruker service taken from the connection
 * service, splitting the locations into batches and sending each batch as one point-list
 * measurement. Before any batch runs, it records the detector start temperature, caches the header
 * fields of one single-point spectrum, and waits until the detector has not warmed by the allowed
 * shift or more. Each returned spectrum is paired with its location by index, gets the cached
 * header fields, and is raised through XRayCollected before being returned. The Bruker service
 * reference tracks connection changes and is null while disconnected, which makes collection
 * throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using BrukerService.Interface;
using BrukerService.Interface.Types;
using Fenvaza.Bruker.Services.ConnectionService;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;
using Fenvaza.Bruker.Services.XRayCollectionService.Types;
using MoreLinq;

using XRayCoordinate = BrukerService.Interface.Types.XRayCoordinate;
using XRaySpectrum = BrukerService.Interface.Types.XRaySpectrum;

namespace Fenvaza.Bruker.Services.XRayCollectionService
{
    public class XRayCollectionService : IXRayCollectionService
    {
        // Poll the detector temperature in this interval
        private static readonly TimeSpan DetectorPollInterval = TimeSpan.FromMilliseconds(500);
        
        // If the detector temperature does not return to within acceptable thresholds within this time throw an exception
        private static readonly TimeSpan DetectorMaxWaitTime = TimeSpan.FromMinutes(5);

        // Class state
        private IBrukerService brukerService;
        /// <summary>
        /// Resolved through FenvazaServices on every access rather than stored, so the locator must
        /// supply a connection service before the constructor runs, since the constructor
        /// subscribes to it.
        /// </summary>
        private IConnectionService connectionService => FenvazaServices.Get<IConnectionService>();
        
        // The allowed temperature shift of the detector from its start to its end.
        // We don't track the absolute difference from the above temperature
        // because the detector cooling can be adjusted by the technician.
        private const int DetectorTempShift = 3;

        // Stores the detector temperature when an acquisition is first started
        private double detectorStartTemp;
        
        public readonly List<double> AvailableDwellTimes = new List<double>{1,2,4,8,16,32,64,128};
        public readonly double DefaultDwellTime = 16;
        /// <summary>
        /// Only Item1 is read in this class: divided by 1000 it gives the 1 second acquisition used
        /// for the header-caching spectrum.
        /// </summary>
        public readonly Tuple<double,double> XRayAcquisitionTimeLimits = new Tuple<double, double>(1000, 2147483646000);
        public readonly double XRaySpacingMin = 0.1;
        public readonly List<Size> DefaultScanResolutions = new List<Size> { new Size(512, 512), new Size(1024, 1024), new Size(2048, 2048)};



        // The magiscan creates a single spectrum environment in which to collect spectra.
        // We cache that here so that we don't have to retrieve the header info from the hardware
        // every time.
        private XRaySpectrum cachedXRayHeaderInfo;

        // Event interface
        public event EventHandler<CollectedXRay> XRayCollected;

        /// <summary>
        /// brukerService is assigned only in the IsConnectedChanged handler, so collection needs at
        /// least one connected-change event after construction.
        /// </summary>
        public XRayCollectionService()
        {
            connectionService.IsConnectedChanged += ConnectionService_IsConnectedChanged;
        }

        /// <summary>
        /// The order matters: readiness check first, then temperature and header preparation, then
        /// batching. For example, 10 locations with a batch size of 4 become batches of 4, 4 and 2,
        /// since the last batch holds the remainder.
        /// </summary>
        public List<CollectedXRay> CollectXRays(XRayCollectionParameters xrayCollectionParameters)
        {
            EnsureBrukerServiceReady();
            PrepareForXRayCollection();

            Log.Info($"Preparing {xrayCollectionParameters.XRayLocations.Count} xrays into batches of {xrayCollectionParameters.XRayBatchSize} for acquisition.");
            // Batch is lazy, so each batch is only built when the loop in CollectXRaysInBatches
            // pulls it.
            var xRayBatches = xrayCollectionParameters.XRayLocations.Batch(xrayCollectionParameters.XRayBatchSize);
            
            return CollectXRaysInBatches(xRayBatches, xrayCollectionParameters.XRayDwellTime);
        }

        /// <summary>
        /// The temperature wait runs once before all batches, not between them. Results and events
        /// accumulate batch by batch, so an exception in a later batch discards the returned list
        /// even though events for earlier batches have already fired.
        /// </summary>
        private List<CollectedXRay> CollectXRaysInBatches(IEnumerable<IEnumerable<XRayLocation>> xRayBatches, double xRayDwellTime)
        {
            Log.Info("Starting collection of XRays in batches");
            var batchCount = 0;
            var collectedXrays = new List<CollectedXRay>();
            foreach (var xRayBatch in xRayBatches)
            {
                Log.Info($"Collecting batch # {batchCount}");
                // Materialised once so the same order is used for sending coordinates and for
                // pairing spectra with locations.
                var xRays = xRayBatch.ToList();

                var spectra = CollectXRayBatch(xRays, xRayDwellTime).ToList();
                collectedXrays.AddRange(ParseSpectra(spectra, xRays));

                batchCount++;
            }

            Log.Info("XRay collection complete");
            return collectedXrays;
        }

        /// <summary>
        /// Pairing is purely by index, so spectrum i belongs to location i. A count mismatch throws
        /// before any event fires for this batch.
        /// </summary>
        private List<CollectedXRay> ParseSpectra(List<XRaySpectrum> spectra, List<XRayLocation> xRayBatch)
        {
            if (spectra.Count != xRayBatch.Count)
            {
                throw new HardwareException("incorrect number of spectra returned from x-ray batch acquisition.");
            }

            var xrays = new List<CollectedXRay>();
            for (var i = 0; i < spectra.Count; i++)
            {
                var spectrum = spectra[i];
                var loc = xRayBatch[i];
                // Mutates the returned spectrum in place, overwriting its calibration, sigma, time
                // and channel offset fields with the cached values.
                CopySpectrumHeaderInfoFromCache(spectrum);

                var collectedXray = new CollectedXRay(spectrum, loc);
                
                // Raised before the item is added, so an exception from a handler stops the rest
                // of the batch.
                OnXRayCollected(collectedXray);

                xrays.Add(collectedXray);
            }
            
            return xrays;
        }

        /// <summary>
        /// Dwell seconds become integer milliseconds; for example 16 becomes 16000, and fractions
        /// below a millisecond are truncated. The array keeps coordinates in the same order as the
        /// locations.
        /// </summary>
        private IEnumerable<XRaySpectrum> CollectXRayBatch(IEnumerable<XRayLocation> xRayBatch, double xRayDwellTime)
        {
            var sendXRayLocations = xRayBatch.ToArray();

            var coordinates = sendXRayLocations
                .Select(l => new XRayCoordinate { X = l.XRayCoordinate.X, Y = l.XRayCoordinate.Y })
                .ToArray();

            return brukerService.StartPointListMeasurementEx(1, sendXRayLocations.Length, coordinates,
                (int)(xRayDwellTime * 1000));
        }

        /// <summary>
        /// Take any preparation steps before starting any x-ray collection
        /// </summary>
        private void PrepareForXRayCollection()
        {
            // Taken before the header spectrum and the wait, so the threshold stays start plus 3
            // for the whole collection; for example, a start of -20 gives a limit of -17.
            detectorStartTemp = GetDetectorTemperature();
            UpdateCachedXRaySpectrumHeader();
            WaitForDetectorTemperatureInRange();
        }

        private void UpdateCachedXRaySpectrumHeader()
        {
            // For some reason, the magiscan only allows you to set the spectrum header once, and to update it then you have to close the spectral window and reopen it.
            if (cachedXRayHeaderInfo == null)
            {
                // Runs only once per service instance; CollectSingleXRaySpectrum also waits for
                // the detector temperature before measuring at 0,0.
                cachedXRayHeaderInfo = CollectSingleXRaySpectrum(new XRayCoordinate { X = 0, Y = 0 }, XRayAcquisitionTimeLimits.Item1 / 1000);
            }
        }
        
        private void CopySpectrumHeaderInfoFromCache(XRaySpectrum spectrum)
        {
            // When nothing is cached, the spectrum keeps the header values it came back with.
            if (cachedXRayHeaderInfo != null)
            {
                spectrum.CalibrationAbs = cachedXRayHeaderInfo.CalibrationAbs;
                spectrum.CalibrationLin = cachedXRayHeaderInfo.CalibrationLin;
                spectrum.SigmaAbs = cachedXRayHeaderInfo.SigmaAbs;
                spectrum.SigmaLin = cachedXRayHeaderInfo.SigmaLin;
                spectrum.RealTime = cachedXRayHeaderInfo.RealTime;
                spectrum.LifeTime = cachedXRayHeaderInfo.LifeTime;
                spectrum.ChannelOffset = cachedXRayHeaderInfo.ChannelOffset;
            }
        }

        private void OnXRayCollected(CollectedXRay xray)
        {
            XRayCollected?.Invoke(this, xray);
        }

        private void EnsureBrukerServiceReady()
        {
            if (brukerService == null)
            {
                throw new BrukerServiceNotReadyException("Attempting to collect x-rays even though Bruker service is not available. Please update code to have a check before calling CollectXRays");
            }
        }

        /// <summary>
        /// Replacing or clearing the reference here is what makes EnsureBrukerServiceReady pass or
        /// throw.
        /// </summary>
        private void ConnectionService_IsConnectedChanged(object sender, EventArgs e)
        {
            if (connectionService.IsConnected)
            {
                brukerService = connectionService.GetBrukerService();
            }
            else
            {
                brukerService = null;
            }
        }

        private void EnabledDetectorCoolingIfDisabled()
        {
            // Only the exact reply "!DF 0" leads to sending "$DK 1"; any other reply leaves the
            // setting untouched. The second reply is logged but not checked.
            string result = brukerService.SendRclCommand(1, "$DF");
            if (result == "!DF 0")
            {
                Log.Info("Detector cooling mode has changed,setting to thermostat operation...");
                result = brukerService.SendRclCommand(1, "$DK 1");
                Log.Info("Set Cooling mode. CoolingModeResult = " + result);
            }
        }

        private double GetDetectorTemperature()
        {
            // Only the out value is used; the call's return value is ignored.
            brukerService.GetSpectrometerParam(1, "DetectorTemperature", out double detectorTemperature);
            return detectorTemperature;
        }

        /// <summary>
        /// Runs the cooling check and polls the temperature every 500 ms. The check is a strict
        /// rise below 3 degrees, so with a start of 20, a reading of 22.9 passes and 23 waits,
        /// while any drop passes. The warning is logged only on the first failing poll, and the
        /// resume message only if at least one wait happened. It throws once more than five minutes
        /// have passed, about 600 polls.
        /// </summary>
        private void WaitForDetectorTemperatureInRange()
        {
            var timer = Stopwatch.StartNew();
            var messageOfWaiting = 0;
            while (true)
            {
                // Repeated on every poll, so the cooling mode is rechecked while waiting.
                EnabledDetectorCoolingIfDisabled();

                var detectorTemperature = GetDetectorTemperature();

                if (detectorTemperature - detectorStartTemp < DetectorTempShift)
                {
                    if (messageOfWaiting > 0)
                    {
                        var log = "Detector temperature returned to below maximum threshold, resuming measurement. " +
                                  $"DetectorTemperature = {detectorTemperature}°C; " +
                                  $"MaxDetectorTemperature = {detectorStartTemp + DetectorTempShift}°C;" +
                                  $"ElapsedTimeAboveMaxTemperature = {timer.Elapsed.TotalSeconds}s";
                        Log.Info(log);
                    }

                    break;
                }

                if (messageOfWaiting == 0)
                {
                    var warning = "WARNING: Detector temperature is above maximum threshold. " +
                                  "Waiting for detector temperature to drop below threshold before resuming measurement. " +
                                  $"DetectorTemperature = {detectorTemperature}°C; MaxDetectorTemperature = {detectorStartTemp + DetectorTempShift}°C";
                    Log.Info(warning);
                }

                if (timer.Elapsed > DetectorMaxWaitTime)
                {
                    throw new HardwareException("X-Ray detector cooling problem encountered");
                }
                
                Thread.Sleep(DetectorPollInterval);
                messageOfWaiting++;
            }
        }

        private XRaySpectrum CollectSingleXRaySpectrum(XRayCoordinate coordinate, double xRayAcquisitionTime)
        {
            WaitForDetectorTemperatureInRange();

            // The dwell is milliseconds for some reason and int
            var realDwellTime = (int)(xRayAcquisitionTime * 1000);

            // The timeout is the max time we'd expect the measurement to take, or 10 times the expect dwell - whichever is longest
            var timeout = TimeSpan.FromMilliseconds(Math.Max(TimeSpan.FromMinutes(1).TotalMilliseconds, realDwellTime * 10));

            brukerService.ImageSetPoint(coordinate.X, coordinate.Y);
            brukerService.StartSpectrumLifeTimeMeasurement(1, realDwellTime);

            // Started after the measurement call, so the timeout counts from when the start
            // request returns.
            var sw = new Stopwatch();
            sw.Start();
            // Polls the measure state with no delay between calls until measuring turns false.
            while (true)
            {
                brukerService.GetSpectrumMeasureState(1, out bool measuring,out double spOnlineTime, out double spBusyTime);
                if (measuring == false)
                {
                    // The measurement has ended
                    break;
                }
                
                if (sw.Elapsed >= timeout)
                {
                    // The measurement is stopped before throwing, so the spectrometer is not left
                    // running after a timeout.
                    brukerService.StopSpectrumMeasurement(1);
                    throw new HardwareException("Spectrum live time measurement timed out");
                }
            }

            brukerService.ReadSpectrum(1);
            brukerService.GetSpectrum(1, out var xRaySpectrum);

            // Only a zero offset is replaced. 2048 channels get 48 and 4096 get 96; any other
            // length throws rather than guessing.
            if (xRaySpectrum.ChannelOffset == 0)
            {
                // HACK: Brukers ChannelOffset is missing from the raw spectrum header, change it if you know where it is stored.
                switch (xRaySpectrum.ChannelData.Length)
                {
                    case 2048:
                        xRaySpectrum.ChannelOffset = 48;
                        break;
                    case 4096:
                        xRaySpectrum.ChannelOffset = 96;
                        break;
                    default:
                        throw new HardwareException($"Unexpected bruker spectrum size ({xRaySpectrum.ChannelData.Length},) there is no way of knowing where the zero channel is.");
                }
            }

            return xRaySpectrum;
        }
    }

}
