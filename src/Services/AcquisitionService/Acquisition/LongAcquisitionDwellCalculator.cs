using System;


namespace Fenvaza.Bruker.Services.AcquisitionService.Acquisition
{
    public class LongAcquisitionDwellCalculator : ILongAcquisitionDwellCalculator
    {
        // Put some maximum on the dwell time so that there isn't an excessive pause when the last long count dwell time is being acquired
        private readonly double maxLongAcquisitionDwellTimeInSeconds = 10.0;

        /// <summary>
        /// Assumes a constant count rate and scales the time spent to the full target. For example,
        /// 200 of 1000 photons in 1 s gives 5 s. The result is capped at 10 s, and is zero if
        /// nothing was measured or the target is already met.
        /// </summary>
        public TimeSpan CalculateLongAcquistionDwellTime(long photonsMeasured, long targetPhotonCount, TimeSpan timeSpentAcquiring)
        {
            if (photonsMeasured < 1 || timeSpentAcquiring == TimeSpan.Zero)
            {
                return TimeSpan.Zero;
            }

            if (photonsMeasured >= targetPhotonCount)
            {
                return TimeSpan.Zero;
            }

            // Here 1 <= photonsMeasured < targetPhotonCount, so the divisor is never zero.
            var percentageTarget = photonsMeasured * 1.0 / targetPhotonCount;

            return TimeSpan.FromSeconds(Math.Min( timeSpentAcquiring.TotalSeconds / percentageTarget, maxLongAcquisitionDwellTimeInSeconds));
        }
    }
}
