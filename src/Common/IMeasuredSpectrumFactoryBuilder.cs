/*
 * Contract for building a spectrum factory from system configuration, channel energy, zero-peak
 * offsets and manganese peak width.
 */
using Fei.Applications.NanoMineral.BasicTypes;

namespace Fenvaza.Bruker.Common
{
    public interface IMeasuredSpectrumFactoryBuilder
    {
        IMeasuredSpectrumFactory Create(
            ISemConfiguration systemConfig,
            double channelEnergyKeV,
            int zeroPeakChannelOffset,
            double zeroPeakEnergyOffsetKv,
            double mnFwHmKv
        );
    }
}
