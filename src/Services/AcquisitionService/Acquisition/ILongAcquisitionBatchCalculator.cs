/*
 * Contract for choosing the next batch of long-acquisition points, given the per-batch and
 * per-location overheads and a size cap.
 */
using System;
using System.Collections.Generic;

namespace Fenvaza.Bruker.Services.AcquisitionService.Acquisition
{
    public interface ILongAcquisitionBatchCalculator
    {
        LongAcquisitionBatch FindNextBatch(
            List<LongAcquisitionPoint> longAcquisitionPoints,
            TimeSpan acquisitionOverheadPerBatch,
            TimeSpan acquisitonOverheadPerXRayLocation,
            int maxBatchSize);
    }
}
