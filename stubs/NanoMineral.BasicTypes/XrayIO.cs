// Stand-in for the QemScan X-ray file (XRayData.isdx): a file of our own format holding the EDS metadata
// (SEM configuration, calibration, channel energy, zero channel) and the appended spectra.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.EdsSharpIO;
using Fei.Applications.NanoMineral.BasicTypes.QemScan;

namespace Fei.Applications.NanoMineral.BasicTypes.EdsSharpIO
{
    /// <summary>
    /// The file layout: "ISDX1\n" and "key=value" lines (UTF-8), zero-padded to <see cref="HeaderBytes"/>;
    /// then one record per spectrum: channel count (int32) and the counts (int32 each), little-endian.
    /// </summary>
    public static class IsdxFormat
    {
        public const string Magic = "ISDX1";
        public const int HeaderBytes = 4096;

        public static byte[] WriteHeader(IDictionary<string, string> values)
        {
            var text = Magic + "\n" + string.Concat(values.Select(v => v.Key + "=" + v.Value + "\n"));
            var bytes = Encoding.UTF8.GetBytes(text);
            if (bytes.Length > HeaderBytes)
            {
                throw new InvalidOperationException("The X-ray file metadata does not fit its header");
            }

            Array.Resize(ref bytes, HeaderBytes);
            return bytes;
        }

        public static Dictionary<string, string> ReadHeader(byte[] header)
        {
            var lines = Encoding.UTF8.GetString(header).TrimEnd('\0').Split('\n');
            if (lines[0] != Magic)
            {
                throw new InvalidDataException("Not an X-ray data file (ISDX1)");
            }

            return lines.Skip(1).Where(l => l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        }
    }
}

namespace QemScan.SampleMeasurement
{
    public sealed class XrayIO : IXrayIO
    {
        private readonly object fileLock = new object();
        private readonly Dictionary<string, string> metadata = new Dictionary<string, string>();
        private readonly List<long> recordOffsets = new List<long>();
        private FileStream stream;

        public string Path { get; private set; }
        public long SpectraCount => recordOffsets.Count;
        /// <summary>When true the header is written once, on Dispose; otherwise on every metadata change.</summary>
        public bool BatchProcessingMode { get; set; }

        public ISemConfiguration SemConfiguration
        {
            get => metadata.ContainsKey("SemModel")
                ? new SystemConfiguration(metadata["SemModel"], Get("DetectorModel", ""), GetDouble("BeamVoltageKeV") ?? 0)
                : null;
            set
            {
                Set("SemModel", value?.SEMModel);
                Set("DetectorModel", value?.XRayDetectorModel);
                Set("BeamVoltageKeV", value == null ? null : Format(value.BeamVoltageKeV));
            }
        }

        public IEdsSystemCalibration EdsCalibration
        {
            get => metadata.ContainsKey("MnFwhmKv") || metadata.ContainsKey("CountRateCalibration")
                ? new SystemCalibration(GetDouble("MnFwhmKv"), GetDouble("CountRateCalibration"))
                : null;
            set
            {
                Set("MnFwhmKv", Format(value?.CurrentMnFwhmKv));
                Set("CountRateCalibration", Format(value?.CountRateCalibration));
            }
        }

        public double CopperCountRate
        {
            get => GetDouble("CopperCountRate") ?? 0;
            set => Set("CopperCountRate", Format(value));
        }

        public double ChannelEnergyKeV
        {
            get => GetDouble("ChannelEnergyKeV") ?? 0;
            set => Set("ChannelEnergyKeV", Format(value));
        }

        public ushort ZeroPeakChannelOffset
        {
            get => ushort.Parse(Get("ZeroPeakChannelOffset", "0"), CultureInfo.InvariantCulture);
            set => Set("ZeroPeakChannelOffset", value.ToString(CultureInfo.InvariantCulture));
        }

        public double MnFwHmKv => EdsCalibration?.CurrentMnFwhmKv ?? 0;

        /// <summary>Opens the file (reading its metadata and spectra) to append to it; creates it when missing and <paramref name="create"/>.</summary>
        public bool OpenAndAppendExistingFile(string path, bool create)
        {
            lock (fileLock)
            {
                if (stream != null)
                {
                    throw new InvalidOperationException($"An X-ray file is already open: {Path}");
                }

                if (!File.Exists(path) && !create)
                {
                    return false;
                }

                var directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
                Directory.CreateDirectory(directory);
                stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                Path = path;
                metadata.Clear();
                recordOffsets.Clear();
                if (stream.Length == 0)
                {
                    WriteHeader();
                    return true;
                }

                var header = new byte[IsdxFormat.HeaderBytes];
                if (stream.Read(header, 0, header.Length) != header.Length)
                {
                    throw new InvalidDataException($"The X-ray file {path} has no complete header");
                }

                foreach (var entry in IsdxFormat.ReadHeader(header))
                {
                    metadata[entry.Key] = entry.Value;
                }

                var reader = new BinaryReader(stream);
                var offset = (long)IsdxFormat.HeaderBytes;
                while (offset + sizeof(int) <= stream.Length)
                {
                    stream.Position = offset;
                    var channels = reader.ReadInt32();
                    var next = offset + sizeof(int) + (long)channels * sizeof(int);
                    if (channels < 0 || next > stream.Length)
                    {
                        break;   // an incomplete last record (interrupted write) is dropped
                    }

                    recordOffsets.Add(offset);
                    offset = next;
                }

                stream.SetLength(offset);
                return true;
            }
        }

        public void AppendSpectra(long[] channelCounts)
        {
            lock (fileLock)
            {
                EnsureOpen();
                var record = new int[channelCounts.Length + 1];
                record[0] = channelCounts.Length;
                for (var i = 0; i < channelCounts.Length; i++)
                {
                    record[i + 1] = checked((int)channelCounts[i]);
                }

                var bytes = new byte[record.Length * sizeof(int)];
                Buffer.BlockCopy(record, 0, bytes, 0, bytes.Length);
                var offset = stream.Length;
                stream.Position = offset;
                stream.Write(bytes, 0, bytes.Length);
                recordOffsets.Add(offset);
            }
        }

        /// <summary>The channel counts of spectrum <paramref name="index"/> (0-based, in the order appended).</summary>
        public long[] ReadSpectrum(long index)
        {
            lock (fileLock)
            {
                EnsureOpen();
                if (index < 0 || index >= recordOffsets.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(index), $"The file holds {recordOffsets.Count} spectra");
                }

                stream.Position = recordOffsets[(int)index];
                var reader = new BinaryReader(stream);
                var channels = reader.ReadInt32();
                var counts = new long[channels];
                for (var i = 0; i < channels; i++)
                {
                    counts[i] = reader.ReadInt32();
                }

                return counts;
            }
        }

        public void Dispose()
        {
            lock (fileLock)
            {
                if (stream == null)
                {
                    return;
                }

                WriteHeader();
                stream.Flush(true);
                stream.Dispose();
                stream = null;
            }
        }

        private void EnsureOpen()
        {
            if (stream == null)
            {
                throw new InvalidOperationException("The X-ray file is not open: call OpenAndAppendExistingFile first");
            }
        }

        private void WriteHeader()
        {
            var bytes = IsdxFormat.WriteHeader(metadata);
            stream.Position = 0;
            stream.Write(bytes, 0, bytes.Length);
        }

        private void Set(string key, string value)
        {
            lock (fileLock)
            {
                if (value == null)
                {
                    metadata.Remove(key);
                }
                else
                {
                    metadata[key] = value.Replace("\n", " ");
                }

                if (stream != null && !BatchProcessingMode)
                {
                    WriteHeader();
                }
            }
        }

        private string Get(string key, string fallback) => metadata.TryGetValue(key, out var value) ? value : fallback;

        private double? GetDouble(string key) =>
            metadata.TryGetValue(key, out var value) ? double.Parse(value, CultureInfo.InvariantCulture) : (double?)null;

        private static string Format(double? value) => value?.ToString("R", CultureInfo.InvariantCulture);
    }
}
