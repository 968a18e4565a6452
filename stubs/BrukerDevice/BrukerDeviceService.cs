// Stand-in for the Bruker service: one IBrukerService session per client, in front of the simulated detector
// (BrukerDetector: state shared by all sessions; this class: what one client has opened, measured and read).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using BrukerService.Interface;
using BrukerService.Interface.Types;

namespace BrukerDevice
{
    /// <summary>The detector and its settings, shared by all sessions of one host.</summary>
    internal sealed class BrukerDetector
    {
        public const double DetectorTemperature = -25.0;       // degrees C, thermostat held
        public const string DetectorType = "XFlash 6 Series";
        public readonly Spectrometer Spectrometer;
        private readonly Random seeds = new Random();
        public int CoolingMode = 1;                            // 1 thermostat, 0 off
        public int ImageWidth = 1024, ImageHeight = 768, ImageDwellMicroseconds = 10;
        public bool ImageChannel1 = true, ImageChannel2;

        public BrukerDetector(SampleComposition sample)
        {
            Spectrometer = new Spectrometer(sample);
        }

        public Random NewRandom()
        {
            lock (seeds)
                return new Random(seeds.Next());
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Single,
        IncludeExceptionDetailInFaults = true)]
    internal sealed class BrukerDeviceService : IBrukerService
    {
        private const int Spu = 1;
        private readonly BrukerDetector detector;
        private readonly Random random;
        private string user;
        private int pointX, pointY;
        private Stopwatch measurement;                 // the single-spectrum measurement, its target real time and end
        private double measurementRealMs, stoppedAtMs = double.NaN;
        private XRaySpectrum readSpectrum;
        private List<XRaySpectrum> pointList;
        private Stopwatch hyMap;
        private int hyMapPixelMicroseconds, hyMapRealMs;
        private double hyMapStoppedAtMs = double.NaN;

        public BrukerDeviceService(BrukerDetector detector)
        {
            this.detector = detector;
            random = detector.NewRandom();
        }

        public void TestConnection()
        {
            Info($"Bruker device answering, sample {detector.Spectrometer.Sample}");
        }

        public string QueryServers() => Environment.MachineName;

        public void OpenClient(string server, string username, string password, bool startNew, bool showGui)
        {
            user = string.IsNullOrEmpty(username) ? "anonymous" : username;
            Info($"Client opened for {user} on server '{server}'");
        }

        public void CloseClient()
        {
            RequireClient();
            Info($"Client of {user} closed");
            user = null;
        }

        public string GetDetectorType()
        {
            RequireClient();
            return BrukerDetector.DetectorType;
        }

        public void ImageGetConfiguration(out int width, out int height, out int dwellTimeMicroseconds, out bool channel1Enabled, out bool channel2Enabled)
        {
            RequireClient();
            lock (detector)
            {
                width = detector.ImageWidth;
                height = detector.ImageHeight;
                dwellTimeMicroseconds = detector.ImageDwellMicroseconds;
                channel1Enabled = detector.ImageChannel1;
                channel2Enabled = detector.ImageChannel2;
            }
        }

        public void ImageSetConfiguration(int width, int height, int dwellTimeMicroseconds, bool channel1Enabled, bool channel2Enabled)
        {
            RequireClient();
            if (width < 1 || height < 1 || width > 16384 || height > 16384 || dwellTimeMicroseconds < 1)
                throw Fault($"Image configuration {width}x{height}, {dwellTimeMicroseconds} us is out of range");
            lock (detector)
            {
                detector.ImageWidth = width;
                detector.ImageHeight = height;
                detector.ImageDwellMicroseconds = dwellTimeMicroseconds;
                detector.ImageChannel1 = channel1Enabled;
                detector.ImageChannel2 = channel2Enabled;
            }
        }

        public void ImageAcquireImage(int channel, bool showProgress, out ImageStream image, out ImageInfo imageInfo)
        {
            ImageGetConfiguration(out var width, out var height, out var dwell, out var channel1, out var channel2);
            if (!(channel == 1 && channel1 || channel == 2 && channel2))
                throw Fault($"Image channel {channel} is not enabled");
            // Backscatter coefficient of the sample's mean atomic number (Reuter), noise falling with the dwell time
            var z = detector.Spectrometer.Sample.MeanAtomicNumber;
            var grey = 255 * (-0.0254 + 0.016 * z - 1.86e-4 * z * z + 8.3e-7 * z * z * z) / 0.6;
            var noise = 40 / Math.Sqrt(dwell);
            var pixels = new byte[width * height];
            for (var i = 0; i < pixels.Length; i++)
            {
                var gauss = Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
                pixels[i] = (byte)Math.Max(0, Math.Min(255, Math.Round(grey + noise * gauss)));
            }
            image = new ImageStream { Data = pixels };
            imageInfo = new ImageInfo { Width = width, Height = height, Channel = channel, DwellTimeMicroseconds = dwell };
        }

        public void ImageSetPoint(int x, int y)
        {
            RequirePoint(x, y);
            pointX = x;
            pointY = y;
        }

        public void StartSpectrumLifeTimeMeasurement(int SPU, int liveTime)
        {
            StartMeasurement(SPU, liveTime * Spectrometer.RealPerLiveTime);
        }

        public void StartSpectrumMeasurement(int SPU, int realTime)
        {
            StartMeasurement(SPU, realTime);
        }

        public void GetSpectrumMeasureState(int SPU, out bool running, out double state, out double pulseRate)
        {
            RequireSpu(SPU);
            var elapsed = MeasuredRealMs();
            running = measurement != null && double.IsNaN(stoppedAtMs) && elapsed < measurementRealMs;
            state = measurement == null ? 0 : 100 * elapsed / Math.Max(1, measurementRealMs);
            pulseRate = measurement == null ? 0 : Spectrometer.InputCountRate;
        }

        public void StopSpectrumMeasurement(int SPU)
        {
            RequireSpu(SPU);
            if (measurement == null)
                throw Fault("No spectrum measurement was started");
            if (double.IsNaN(stoppedAtMs))
                stoppedAtMs = MeasuredRealMs();
        }

        public void ReadSpectrum(int SPU)
        {
            RequireSpu(SPU);
            if (measurement == null)
                throw Fault("No spectrum measurement was started");
            readSpectrum = detector.Spectrometer.Measure((int)Math.Round(MeasuredRealMs() / Spectrometer.RealPerLiveTime), random);
        }

        public void GetSpectrum(int index, out XRaySpectrum spectrum)
        {
            RequireSpu(index);
            spectrum = readSpectrum ?? throw Fault("No spectrum was read; call ReadSpectrum first");
        }

        public List<XRaySpectrum> StartPointListMeasurementEx(int SPU, int segmentCount, XRayCoordinate[] xrayCoordinates, int collectionTimeMilliseconds)
        {
            RequireSpu(SPU);
            if (xrayCoordinates == null || segmentCount != xrayCoordinates.Length)
                throw Fault($"Segment count {segmentCount} does not match the {xrayCoordinates?.Length ?? 0} coordinates");
            if (collectionTimeMilliseconds < 1)
                throw Fault($"Collection time {collectionTimeMilliseconds} ms is below 1 ms");
            foreach (var c in xrayCoordinates)
                RequirePoint(c.X, c.Y);
            pointList = xrayCoordinates.Select(c => detector.Spectrometer.Measure(collectionTimeMilliseconds, random)).ToList();
            System.Threading.Thread.Sleep(pointList.Sum(s => s.RealTime));   // the beam dwells at each point in turn
            Info($"Point list of {segmentCount} points measured, {collectionTimeMilliseconds} ms each");
            return pointList;
        }

        public void StartPointListMeasurement(int SPU, int segmentCount, XRayCoordinate[] xRayCoordinates, int collectionTimeMilliseconds)
        {
            StartPointListMeasurementEx(SPU, segmentCount, xRayCoordinates, collectionTimeMilliseconds);
        }

        public void GetPointListSpectrum(int index, out XRaySpectrum spectrum)
        {
            RequireClient();
            if (pointList == null || index < 0 || index >= pointList.Count)
                throw Fault($"No point list spectrum {index}");
            spectrum = pointList[index];
        }

        public void GetSpectrometerConfiguration(int SPU, out uint maxEnergy, out uint pulseThroughput)
        {
            RequireSpu(SPU);
            maxEnergy = Spectrometer.MaxEnergyKeV;
            pulseThroughput = (uint)Math.Round(Spectrometer.InputCountRate / Spectrometer.RealPerLiveTime);
        }

        public void GetSpectrometerParam(int SPU, string name, out double value)
        {
            if (!SpectrometerParams(SPU).TryGetValue(name ?? "", out value))
                throw Fault($"Unknown spectrometer parameter '{name}'");
        }

        public void GetSpectrometerParams(int SPU, out string spectrometerParameters)
        {
            spectrometerParameters = string.Join(";", SpectrometerParams(SPU).Select(p => p.Key + "=" + p.Value.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>Remote control language: "$DF" asks the cooling mode ("!DF 1" on), "$DK n" sets it, "$DT" the temperature.</summary>
        public string SendRclCommand(int SPU, string command)
        {
            RequireSpu(SPU);
            var parts = (command ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var code = parts.Length > 0 && parts[0].StartsWith("$") ? parts[0].Substring(1).ToUpperInvariant() : "";
            lock (detector)
            {
                if (code == "DF" && parts.Length == 1)
                    return "!DF " + detector.CoolingMode;
                if (code == "DK" && parts.Length == 2 && (parts[1] == "0" || parts[1] == "1"))
                {
                    detector.CoolingMode = int.Parse(parts[1]);
                    return "!DK " + detector.CoolingMode;
                }
                if (code == "DT" && parts.Length == 1)
                    return "!DT " + BrukerDetector.DetectorTemperature.ToString("0.0", CultureInfo.InvariantCulture);
            }
            throw Fault($"Unknown RCL command '{command}'");
        }

        /// <summary>Hypermap of the configured image: PixelTime in us per pixel, RealTime in ms (0: one frame).</summary>
        public void HyMapStart(int SPU, int PixelTime, int RealTime)
        {
            RequireSpu(SPU);
            if (PixelTime < 1 || RealTime < 0)
                throw Fault($"Hypermap pixel time {PixelTime} us / real time {RealTime} ms out of range");
            hyMapPixelMicroseconds = PixelTime;
            hyMapRealMs = RealTime > 0 ? RealTime : (int)Math.Ceiling(FrameMs());
            hyMapStoppedAtMs = double.NaN;
            hyMap = Stopwatch.StartNew();
        }

        public void HyMapStop(bool WaitForFrameEnd)
        {
            RequireClient();
            if (hyMap == null || !double.IsNaN(hyMapStoppedAtMs))
                throw Fault("No hypermap is running");
            var stopAt = Math.Min(hyMap.Elapsed.TotalMilliseconds, hyMapRealMs);
            if (WaitForFrameEnd)
            {
                stopAt = Math.Min(Math.Ceiling(stopAt / FrameMs()) * FrameMs(), hyMapRealMs);
                Thread.Sleep(TimeSpan.FromMilliseconds(Math.Max(0, stopAt - hyMap.Elapsed.TotalMilliseconds)));
            }
            hyMapStoppedAtMs = stopAt;
        }

        /// <summary>Writes the hypermap's sum spectrum as text: a header of Name=value lines, then one line per channel.</summary>
        public void HyMapSaveToFile(string fileName)
        {
            RequireClient();
            if (hyMap == null)
                throw Fault("No hypermap was started");
            var realMs = double.IsNaN(hyMapStoppedAtMs) ? Math.Min(hyMap.Elapsed.TotalMilliseconds, hyMapRealMs) : hyMapStoppedAtMs;
            var sum = detector.Spectrometer.Measure((int)Math.Round(realMs / Spectrometer.RealPerLiveTime), random);
            var lines = new List<string>
            {
                "Sample=" + detector.Spectrometer.Sample, "Width=" + detector.ImageWidth, "Height=" + detector.ImageHeight,
                "PixelTimeMicroseconds=" + hyMapPixelMicroseconds, "RealTimeMs=" + sum.RealTime, "LiveTimeMs=" + sum.LifeTime,
                "ChannelEnergyKeV=0.01", "ZeroChannel=" + Spectrometer.ZeroChannel
            };
            lines.AddRange(sum.ChannelData.Select(c => c.ToString(CultureInfo.InvariantCulture)));
            File.WriteAllLines(fileName, lines);
        }

        public void Dispose()
        {
            measurement = null;
            hyMap = null;
            pointList = null;
            user = null;
        }

        private void StartMeasurement(int spu, double realMs)
        {
            RequireSpu(spu);
            if (realMs < 1)
                throw Fault($"Measurement time {realMs:0.#} ms is below 1 ms");
            measurementRealMs = realMs;
            stoppedAtMs = double.NaN;
            measurement = Stopwatch.StartNew();
        }

        private double MeasuredRealMs() =>
            measurement == null ? 0 : double.IsNaN(stoppedAtMs) ? Math.Min(measurement.Elapsed.TotalMilliseconds, measurementRealMs) : stoppedAtMs;

        private double FrameMs() => (double)detector.ImageWidth * detector.ImageHeight * hyMapPixelMicroseconds / 1000;

        private Dictionary<string, double> SpectrometerParams(int spu)
        {
            RequireSpu(spu);
            return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                { "DetectorTemperature", BrukerDetector.DetectorTemperature },
                { "MaxEnergy", Spectrometer.MaxEnergyKeV },
                { "ChannelCount", Spectrometer.Channels },
                { "ChannelEnergyKeV", Spectrometer.ChannelEnergyKeV },
                { "MnFWHMKeV", Spectrometer.MnFWHMKeV },
                { "InputCountRate", Spectrometer.InputCountRate }
            };
        }

        private void RequireClient()
        {
            if (user == null)
                throw Fault("No client is open; call OpenClient first");
        }

        private void RequireSpu(int spu)
        {
            RequireClient();
            if (spu != Spu)
                throw Fault($"No spectrometer unit {spu}; the device has unit {Spu}");
        }

        private void RequirePoint(int x, int y)
        {
            RequireClient();
            lock (detector)
                if (x < 0 || y < 0 || x >= detector.ImageWidth || y >= detector.ImageHeight)
                    throw Fault($"Point ({x}, {y}) is outside the {detector.ImageWidth}x{detector.ImageHeight} image");
        }

        private static FaultException Fault(string message) => new FaultException(message);

        private static void Info(string message)
        {
            OperationContext.Current?.GetCallbackChannel<ILogCallback>()?.OnInfo(message, "BrukerDevice");
        }
    }
}
