// Stand-in for the Bruker service's WCF contract (BrukerService.Interface): the service and callback contracts
// and the data types the plug-in exchanges with the Bruker service, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using BrukerService.Interface.Types;

namespace BrukerService.Interface
{
    /// <summary>The Bruker EDS service, one session per client; SPU is the spectrometer unit (1).</summary>
    [ServiceContract(Namespace = Contract.Namespace, SessionMode = SessionMode.Required, CallbackContract = typeof(ILogCallback))]
    public interface IBrukerService : IDisposable
    {
        [OperationContract] void TestConnection();
        [OperationContract] string QueryServers();
        [OperationContract] void OpenClient(string server, string username, string password, bool startNew, bool showGui);
        [OperationContract] void CloseClient();
        [OperationContract] string GetDetectorType();

        [OperationContract] void ImageGetConfiguration(out int width, out int height, out int dwellTimeMicroseconds, out bool channel1Enabled, out bool channel2Enabled);
        [OperationContract] void ImageSetConfiguration(int width, int height, int dwellTimeMicroseconds, bool channel1Enabled, bool channel2Enabled);
        [OperationContract] void ImageAcquireImage(int channel, bool showProgress, out ImageStream image, out ImageInfo imageInfo);
        [OperationContract] void ImageSetPoint(int x, int y);

        /// <summary>Live-time (ms) measurement at the current point; poll GetSpectrumMeasureState, then ReadSpectrum and GetSpectrum.</summary>
        [OperationContract] void StartSpectrumLifeTimeMeasurement(int SPU, int liveTime);
        /// <summary>Real-time (ms) measurement at the current point.</summary>
        [OperationContract] void StartSpectrumMeasurement(int SPU, int realTime);
        [OperationContract] void GetSpectrumMeasureState(int SPU, out bool running, out double state, out double pulseRate);
        [OperationContract] void StopSpectrumMeasurement(int SPU);
        [OperationContract] void ReadSpectrum(int SPU);
        [OperationContract] void GetSpectrum(int index, out XRaySpectrum spectrum);

        /// <summary>Measures one spectrum per coordinate, each for collectionTimeMilliseconds of live time.</summary>
        [OperationContract] List<XRaySpectrum> StartPointListMeasurementEx(int SPU, int segmentCount, XRayCoordinate[] xrayCoordinates, int collectionTimeMilliseconds);
        [OperationContract] void StartPointListMeasurement(int SPU, int segmentCount, XRayCoordinate[] xRayCoordinates, int collectionTimeMilliseconds);
        /// <summary>Spectrum <paramref name="index"/> (0-based) of the last point list.</summary>
        [OperationContract] void GetPointListSpectrum(int index, out XRaySpectrum spectrum);

        [OperationContract] void GetSpectrometerConfiguration(int SPU, out uint maxEnergy, out uint pulseThroughput);
        [OperationContract] void GetSpectrometerParam(int SPU, string name, out double value);
        [OperationContract] void GetSpectrometerParams(int SPU, out string spectrometerParameters);
        [OperationContract] string SendRclCommand(int SPU, string command);

        [OperationContract] void HyMapStart(int SPU, int PixelTime, int RealTime);
        [OperationContract] void HyMapStop(bool WaitForFrameEnd);
        [OperationContract] void HyMapSaveToFile(string fileName);

        /// <summary>Ends the client's session on the device; one-way, so no channel close handshake is waited for.</summary>
        [OperationContract(IsOneWay = true)] new void Dispose();
    }

    /// <summary>Messages the service sends back to its client.</summary>
    [ServiceContract(Namespace = Contract.Namespace)]
    public interface ILogCallback
    {
        [OperationContract(IsOneWay = true)] void OnInfo(string message, string originator);
        [OperationContract(IsOneWay = true)] void OnWarn(string message, Exception exception, string originator);
        [OperationContract(IsOneWay = true)] void OnError(string message, Exception exception, string originator);
        [OperationContract(IsOneWay = true)] void IsCancellationRequested();
    }

    internal static class Contract
    {
        public const string Namespace = "urn:bruker-service";
    }
}

namespace BrukerService.Interface.Types
{
    /// <summary>An EDS spectrum with its header; energy(ch) = CalibrationAbs + CalibrationLin * ch (keV), times in ms.</summary>
    [DataContract(Namespace = Contract.Namespace)]
    public class XRaySpectrum
    {
        public int[] ChannelData { get; set; }
        /// <summary>Zero-energy channel; 0 when the header does not say.</summary>
        [DataMember] public int ChannelOffset { get; set; }
        [DataMember] public double ChannelEnergyKeV { get; set; }
        [DataMember] public double CalibrationAbs { get; set; }
        [DataMember] public double CalibrationLin { get; set; }
        /// <summary>Peak width: sigma(E)^2 = SigmaAbs + SigmaLin * E (keV^2, E in keV).</summary>
        [DataMember] public double SigmaAbs { get; set; }
        [DataMember] public double SigmaLin { get; set; }
        [DataMember] public double MnFWHMKeV { get; set; }
        [DataMember] public int RealTime { get; set; }
        [DataMember] public int LifeTime { get; set; }

        [DataMember(Name = "ChannelData")]
        private int[][] ChannelBlocks
        {
            get { return Blocks.Split(ChannelData, 1000); }
            set { ChannelData = Blocks.Join(value); }
        }
    }

    /// <summary>A beam position in image pixels.</summary>
    [DataContract(Namespace = Contract.Namespace)]
    public class XRayCoordinate
    {
        [DataMember] public int X { get; set; }
        [DataMember] public int Y { get; set; }
    }

    /// <summary>An acquired image: 8-bit grey pixels, row by row.</summary>
    [DataContract(Namespace = Contract.Namespace)]
    public class ImageStream
    {
        public byte[] Data { get; set; }

        [DataMember(Name = "Data")]
        private byte[][] DataBlocks
        {
            get { return Blocks.Split(Data, 4000); }
            set { Data = Blocks.Join(value); }
        }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public struct ImageInfo
    {
        [DataMember] public int Width { get; set; }
        [DataMember] public int Height { get; set; }
        [DataMember] public int Channel { get; set; }
        [DataMember] public int DwellTimeMicroseconds { get; set; }
    }

    internal static class Contract
    {
        public const string Namespace = "urn:bruker-service:types";
    }

    /// <summary>
    /// Arrays cross the wire in blocks of under 4096 bytes: the binary reader of a default NetTcpBinding
    /// (the plug-in's) reads an array in one read, and its quota allows 4096 bytes per read.
    /// </summary>
    internal static class Blocks
    {
        public static T[][] Split<T>(T[] data, int size)
        {
            if (data == null)
                return null;
            var blocks = new T[(data.Length + size - 1) / size][];
            for (var i = 0; i < blocks.Length; i++)
            {
                blocks[i] = new T[Math.Min(size, data.Length - i * size)];
                Array.Copy(data, i * size, blocks[i], 0, blocks[i].Length);
            }
            return blocks;
        }

        public static T[] Join<T>(T[][] blocks)
        {
            return blocks?.SelectMany(b => b).ToArray();
        }
    }
}
