/*
 * Contract for working out a long-acquisition dwell time from photons measured so far, the target
 * count and the time already spent.
 */
using System;

namespace Fenvaza.Bruker.Services.AcquisitionService.Acquisition
{
    public interface ILongAcquisitionDwellCalculator
    {
        TimeSpan CalculateLongAcquistionDwellTime(long photonsMeasured, long targetPhotonCount, TimeSpan timeSpentAcquiring);
    }
}
