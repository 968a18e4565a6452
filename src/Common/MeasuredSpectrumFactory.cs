/*
 * Holds one detector calibration and turns raw channel count arrays into spectra. Every spectrum
 * from one factory shares the same calibration and system configuration, and only the counts and
 * times differ per call.
 */
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.Models;

namespace Fenvaza.Bruker.Common
{
    public class MeasuredSpectrumFactory : IMeasuredSpectrumFactory
    {
        #region public properties
        public double ChannelEnergyKeV { get; }
        public int ZeroPeakChannelOffset { get; }
        public double ZeroPeakEnergyOffsetKv { get; }
        public double MnFwHmKv { get; }
        public SystemConfiguration SystemConfig { get; }

        #endregion

        public MeasuredSpectrumFactory(ISemConfiguration systemConfig, double channelEnergyKeV, int zeroPeakChannelOffset, double zeroPeakEnergyOffsetKv, double mnFwHmKv)
        {
            // The configuration is wrapped once here, and that one SystemConfiguration is shared
            // by all spectra this factory creates.
            SystemConfig = new SystemConfiguration(systemConfig);
            ChannelEnergyKeV = channelEnergyKeV;
            ZeroPeakChannelOffset = zeroPeakChannelOffset;
            ZeroPeakEnergyOffsetKv = zeroPeakEnergyOffsetKv;
            MnFwHmKv = mnFwHmKv;
        }

        public ISpectrum Create(long[] spectraData, double liveTime, double realTime)
        {
            // The argument order differs from the constructor's: the live and real times come
            // between the channel offset and the energy offset.
            return new MeasuredSpectrum(SystemConfig, ChannelEnergyKeV, ZeroPeakChannelOffset, liveTime, realTime, ZeroPeakEnergyOffsetKv, spectraData, MnFwHmKv);
        }
    }
}
