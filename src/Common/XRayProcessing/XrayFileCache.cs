/*
 * Caches spectra in a temporary file as fixed-size records of raw channel counts, one per appended
 * spectrum. The first spectrum fixes the channel count and record size. Its calibration and timing
 * values are also kept in memory and reused when any record is rebuilt into a spectrum. Seeks,
 * writes and reads are done while holding a lock on the file stream. Close removes the file and
 * resets the count.
 */
using System;
using System.IO;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using Nano.Utils.Common.ArrayHelpers;

namespace Fenvaza.Bruker.Common.XRayProcessing
{
    public sealed class XrayFileCache : IXrayCache
    {
        /// <summary>
        /// Null after Close; it also serves as the lock object for file access.
        /// </summary>
        private FileStream fs;
        /// <summary>
        /// Supplies beam energy, channel calibration and timing for every retrieved spectrum.
        /// </summary>
        private ISpectrum firstSpectrum;
        /// <summary>
        /// Both stay -1 until the first spectrum is appended; they are not reset by Close.
        /// </summary>
        private int channelCount = -1;
        private long storedSpectraSize = -1;

        public XrayFileCache()
        {
            // Creates a uniquely named, empty temporary file; that file is the whole backing
            // store.
            Filename = Path.GetTempFileName();
            fs = new FileStream(Filename, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            Count = 0;
        }

        public string Filename { get; }

        private void StoreFirstSpectrum(ISpectrum spectrum)
        {
            firstSpectrum = spectrum;
            channelCount = spectrum.ChannelCounts.Count;
        }

        public int Count { get; private set; }

        /// <summary>
        /// Returns the zero-based index of the stored spectrum, which is the count before
        /// appending. For example, the first call returns 0 and makes Count 1.
        /// </summary>
        public int AppendSpectrum(ISpectrum spectrum)
        {
            var storeSpectraSize = false;
            // Only the first spectrum sets the layout; every later one must have the same number
            // of channels or it is rejected before anything is written.
            if (firstSpectrum == null)
            {
                StoreFirstSpectrum(spectrum);
                storeSpectraSize = true;
            }
            else if (spectrum.ChannelCounts.Count != channelCount)
            {
                throw new ArgumentException($"The number of channels {spectrum.ChannelCounts.Count} needs to match the setup {channelCount}");
            }

            lock (fs)
            {
                // Appends always go to the end of the file, because reads move the stream position
                // elsewhere.
                fs.Seek(0, SeekOrigin.End);
                var bytes = ArrayConverter.ConvertIntArrayToBytes(ArrayConverter.AsIntArray(spectrum.ChannelCounts));
                fs.Write(bytes, 0, bytes.Length);
                if (storeSpectraSize)
                {
                    // Record size in bytes: 4 per channel, so 2048 channels give 8192 bytes.
                    storedSpectraSize = bytes.Length;
                }
            }

            return Count++;
        }

        /// <summary>
        /// Only the channel counts come from the file; the other spectrum values are those of the
        /// first appended spectrum. A null zero-peak energy offset or MnFWHM on that spectrum
        /// becomes 0.
        /// </summary>
        public ISpectrum RetrievePreviousSpectrum(int index)
        {
            if (Count == 0)
            {
                throw new ArgumentOutOfRangeException("No spectra are stored");
            }

            if (index < 0 || index >= Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), $"The requested index must be between 0 and {Count}");
            }

            lock (fs)
            {
                // With 8192-byte records, index 3 starts at offset 24576.
                var offset = index*storedSpectraSize;
                if (offset > fs.Length)
                {
                    throw new FileFormatException($"Intended to seek to offset {offset} but the file length is only {fs.Length}");
                }

                fs.Seek(offset, SeekOrigin.Begin);
                var storedBytes = new byte[storedSpectraSize];
                var bytesRead = fs.Read(storedBytes, 0, storedBytes.Length);
                if (bytesRead != storedBytes.Length)
                {
                    throw new FileFormatException($"Tried to read {storedSpectraSize} bytes, but only managed to read {bytesRead}");
                }

                var channelCounts = ArrayConverter.ConvertByteArrayToInts(storedBytes);
                var systemConfig = new SystemConfiguration(string.Empty, string.Empty, firstSpectrum.BeamKeV);
                return new MeasuredSpectrum(
                    systemConfig,
                    firstSpectrum.EnergyPerChannelKeV,
                    firstSpectrum.ZeroPeakChannelOffset,
                    firstSpectrum.LiveTime,
                    firstSpectrum.RealTime,
                    firstSpectrum.ZeroPeakEnergyOffsetKeV ?? 0,
                    channelCounts.AsLongArray(),
                    firstSpectrum.MnFWHMKv ?? 0
                );
            }
        }

        /// <summary>
        /// A second call finds the stream null and skips closing it and deleting the file.
        /// </summary>
        public void Close()
        {
            if (fs != null)
            {
                fs?.Close();
                fs?.Dispose();
                fs = null;
                File.Delete(Filename);
            }

            Count = 0;
            firstSpectrum = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
