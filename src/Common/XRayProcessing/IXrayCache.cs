/*
 * Disposable store of spectra that are appended in order and read back by index.
 */
using System;
using Fei.Applications.NanoMineral.BasicTypes;

namespace Fenvaza.Bruker.Common.XRayProcessing
{
    public interface IXrayCache : IDisposable
    {
        int Count { get; }
        int AppendSpectrum(ISpectrum spectrum);
        ISpectrum RetrievePreviousSpectrum(int index);
        void Close();
    }
}
