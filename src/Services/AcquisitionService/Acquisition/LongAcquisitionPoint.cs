/*
 * Pairs a long-count point with the dwell time calculated as still needed for it; both are fixed
 * at construction, and the batch calculator groups points by that time.
 */
using System;

namespace Fenvaza.Bruker.Services.AcquisitionService.Acquisition
{
    public class LongAcquisitionPoint
    {
        public LongCountPoint LongCountPoint { get;  }

        public TimeSpan CalculatedRemainingDwellTime { get;  }

        public LongAcquisitionPoint(LongCountPoint longCountPoint, TimeSpan calulatedRemainingDwellTime)
        {
            LongCountPoint = longCountPoint;
            CalculatedRemainingDwellTime = calulatedRemainingDwellTime;
        }
    }
}
