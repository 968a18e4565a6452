/*
 * Creates a MeasuredSpectrumFactory from calibration values, passing every argument through
 * unchanged.
 */
using Fei.Applications.NanoMineral.BasicTypes;

namespace Fenvaza.Bruker.Common
{
    public class MeasuredSpectrumFactoryBuilder : IMeasuredSpectrumFactoryBuilder
    {
        public IMeasuredSpectrumFactory Create(ISemConfiguration systemConfig, double channelEnergyKeV, int zeroPeakChannelOffset, double zeroPeakEnergyOffsetKv, double mnFwHmKv)
        {
            return new MeasuredSpectrumFactory(systemConfig, channelEnergyKeV, zeroPeakChannelOffset, zeroPeakEnergyOffsetKv, mnFwHmKv);
        }
    }
}
