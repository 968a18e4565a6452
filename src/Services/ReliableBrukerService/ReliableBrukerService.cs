/*
 * Forwards Bruker service operations through Retry.Do so that a failed call is retried after a
 * disconnect and reconnect. The target service is fetched from the connection service on every
 * access, including inside each retry lambda, so an attempt after a reconnect uses whatever
 * service the connection service then returns. Methods with out parameters pass locals captured by
 * the lambda and copy them out after Retry.Do returns, because a lambda cannot capture out
 * parameters. The instance re-raises the static Retry.IsRetryingChanged event as its own, and when
 * it is the registered IReliableBrukerService its CancellationToken is the one Retry reads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BrukerService.Interface;
using BrukerService.Interface.Types;

namespace Fenvaza.Bruker.Services.ReliableBrukerService
{
    internal class ReliableBrukerService : IReliableBrukerService
    {
        private ConnectionService.IConnectionService connectionService => FenvazaServices.Get<ConnectionService.IConnectionService>();

        private IBrukerService BrukerService => connectionService.GetBrukerService();

        /// <summary>
        /// The handler must be removed because the static event otherwise keeps this instance
        /// reachable and notified after disposal. The current Bruker service is then disposed
        /// through the connection service's getter.
        /// </summary>
        public void Dispose()
        {
            Retry.IsRetryingChanged -= Retry_IsRetryingChanged;
            BrukerService?.Dispose();
        }

        public List<XRaySpectrum> StartPointListMeasurementEx(int SPU, int segmentCount, XRayCoordinate[] xrayCoordinates, int collectionTimeMilliseconds)
        {
            // BrukerService is read inside the lambda, so each attempt resolves the service again
            // instead of reusing the instance that failed.
            return Retry.Do(() => BrukerService.StartPointListMeasurementEx(SPU, segmentCount, xrayCoordinates, collectionTimeMilliseconds));
        }

        public string GetDetectorType()
        {
            return Retry.Do(() => BrukerService.GetDetectorType());
        }

        public void TestConnection()
        {
            Retry.Do(() => BrukerService.TestConnection());
        }

        public string QueryServers()
        {
            return Retry.Do(() => BrukerService.QueryServers());
        }

        public void OpenClient(string server, string username, string password, bool startNew, bool showGui)
        {
            Retry.Do(() => BrukerService.OpenClient(server, username, password, startNew, showGui));
        }

        public void ImageGetConfiguration(out int width, out int height, out int dwellTimeMicroseconds, out bool channel1Enabled, out bool channel2Enabled)
        {
            // The locals need initial values because a captured variable must be definitely
            // assigned before it is read after the lambda. They are copied out only when Retry.Do
            // returns, since it otherwise throws.
            int width2 = 0;
            int height2 = 0;
            int dwellTimeMicroseconds2 = 0;
            bool channel1Enabled2 = false;
            bool channel2Enabled2 = false;
            Retry.Do(() => BrukerService.ImageGetConfiguration(out width2, out height2, out dwellTimeMicroseconds2, out channel1Enabled2, out channel2Enabled2));
            width = width2;
            height = height2;
            dwellTimeMicroseconds = dwellTimeMicroseconds2;
            channel1Enabled = channel1Enabled2;
            channel2Enabled = channel2Enabled2;
        }

        public void ImageSetConfiguration(int width, int height, int dwellTimeMicroseconds, bool channel1Enabled, bool channel2Enabled)
        {
            Retry.Do(() => BrukerService.ImageSetConfiguration(width, height, dwellTimeMicroseconds, channel1Enabled, channel2Enabled));
        }

        public void ImageAcquireImage(int channel, bool showProgress, out ImageStream image, out ImageInfo imageInfo)
        {
            // Same pattern as above: the image and its info come only from the attempt that
            // succeeded.
            ImageInfo imageInfo2 = default(ImageInfo);
            ImageStream image2 = null;
            Retry.Do(() => BrukerService.ImageAcquireImage(channel, showProgress, out image2, out imageInfo2));
            image = image2;
            imageInfo = imageInfo2;
        }

        public void ImageSetPoint(int x, int y)
        {
            Retry.Do(() => BrukerService.ImageSetPoint(x, y));
        }

        public void StartSpectrumLifeTimeMeasurement(int SPU, int liveTime)
        {
            Retry.Do(() => BrukerService.StartSpectrumLifeTimeMeasurement(SPU, liveTime));
        }

        public void StartSpectrumMeasurement(int SPU, int realTime)
        {
            Retry.Do(() => BrukerService.StartSpectrumMeasurement(SPU, realTime));
        }

        public void GetSpectrumMeasureState(int SPU, out bool running, out double state, out double pulseRate)
        {
            bool running2 = false;
            // The NaN start values are overwritten by the successful call's out arguments and
            // never reach the caller, because a failed Retry.Do throws before the copy.
            double state2 = double.NaN;
            double pulseRate2 = double.NaN;
            Retry.Do(() => BrukerService.GetSpectrumMeasureState(SPU, out running2, out state2, out pulseRate2));
            running = running2;
            state = state2;
            pulseRate = pulseRate2;
        }

        public void StopSpectrumMeasurement(int SPU)
        {
            Retry.Do(() => BrukerService.StopSpectrumMeasurement(SPU));
        }

        public void ReadSpectrum(int SPU)
        {
            Retry.Do(() => BrukerService.ReadSpectrum(SPU));
        }

        public void GetSpectrum(int index, out XRaySpectrum spectrum)
        {
            XRaySpectrum spectrum2 = null;
            Retry.Do(() => BrukerService.GetSpectrum(index, out spectrum2));
            spectrum = spectrum2;
        }

        public void StartPointListMeasurement(int SPU, int segmentCount, XRayCoordinate[] xRayCoordinates, int collectionTimeMilliseconds)
        {
            Retry.Do(() => BrukerService.StartPointListMeasurement(SPU, segmentCount, xRayCoordinates, collectionTimeMilliseconds));
        }

        public void GetPointListSpectrum(int index, out XRaySpectrum spectrum)
        {
            XRaySpectrum spectrum2 = null;
            Retry.Do(() => BrukerService.GetPointListSpectrum(index, out spectrum2));
            spectrum = spectrum2;
        }

        public void GetSpectrometerConfiguration(int SPU, out uint maxEnergy, out uint pulseThroughput)
        {
            uint maxEnergy2 = 0u;
            uint pulseThroughput2 = 0u;
            Retry.Do(() => BrukerService.GetSpectrometerConfiguration(SPU, out maxEnergy2, out pulseThroughput2));
            maxEnergy = maxEnergy2;
            pulseThroughput = pulseThroughput2;
        }

        public void GetSpectrometerParam(int SPU, string name, out double value)
        {
            double value2 = double.NaN;
            Retry.Do(() => BrukerService.GetSpectrometerParam(SPU, name, out value2));
            value = value2;
        }

        public void GetSpectrometerParams(int SPU, out string spectrometerParameters)
        {
            string spectrometerParameters2 = "";
            Retry.Do(() => BrukerService.GetSpectrometerParams(SPU, out spectrometerParameters2));
            spectrometerParameters = spectrometerParameters2;
        }

        /// <summary>
        /// A command that failed partway is sent again in full on the next attempt, and only the
        /// reply from the successful attempt is returned.
        /// </summary>
        public string SendRclCommand(int SPU, string command)
        {
            return Retry.Do(() => BrukerService.SendRclCommand(SPU, command));
        }

        public void HyMapStart(int SPU, int PixelTime, int RealTime)
        {
            Retry.Do(() => BrukerService.HyMapStart(SPU, PixelTime, RealTime));
        }

        public void HyMapStop(bool WaitForFrameEnd)
        {
            Retry.Do(() => BrukerService.HyMapStop(WaitForFrameEnd));
        }

        public void HyMapSaveToFile(string fileName)
        {
            Retry.Do(() => BrukerService.HyMapSaveToFile(fileName));
        }

        public void CloseClient()
        {
            Retry.Do(() => BrukerService.CloseClient());
        }

        /// <summary>
        /// The underlying retry operation is retrying to connect to the BrukerService
        /// </summary>
        public bool IsRetrying => Retry.IsRetrying;

        /// <summary>
        /// What is the cancellation token for the current operation being retried
        /// </summary>
        public CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// Is emitted when the retry operation start/stops retrying to connect to the BrukerService
        /// </summary>
        public event EventHandler IsRetryingChanged;

        /// <summary>
        /// Subscribing to a static event means Retry holds a reference to each instance until
        /// Dispose removes the handler.
        /// </summary>
        public ReliableBrukerService()
        {
            Retry.IsRetryingChanged += Retry_IsRetryingChanged;
        }

        private void Retry_IsRetryingChanged(object sender, EventArgs e)
        {
            // Re-raises with this instance as the sender and empty arguments, instead of the null
            // sender the static event uses.
            IsRetryingChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
