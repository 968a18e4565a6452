/*
 * Contract for building a spectrum from raw channel counts and acquisition times.
 */
using Fei.Applications.NanoMineral.BasicTypes;

namespace Fenvaza.Bruker.Common
{
    public interface IMeasuredSpectrumFactory
    {
        ISpectrum Create(long[] spectraData, double liveTime, double realTime);
    }
}
