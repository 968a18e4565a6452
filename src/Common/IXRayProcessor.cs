/*
 * Contract for a disposable X-ray processor. Callers queue base and long-count processing batches,
 * set flags once every batch has been queued, start processing, then wait for it to end.
 * WaitForProcessingEnd hands back an Exception object instead of throwing it. State flags report
 * initialization, overall progress and base-count progress, and quantification results are read
 * from a property.
 */
using System;
using System.Collections.Generic;
using Fenvaza.Bruker.Services.AcquisitionService.Types;
using Fei.Applications.NanoMineral.BasicTypes.Models;

namespace Fenvaza.Bruker.Common
{
    public interface IXRayProcessor : IDisposable
    {
        IEnumerable<QuantifiedElement> QuantificationResults { get; }
        bool AllBatchesAreQueued { get; set; }
        void QueueProcessingBatch(ProcessingBatch processingBatch);
        void QueueLongCountProcessingBatch(ProcessingBatch processingBatch);
        void StartProcessing();

        Exception WaitForProcessingEnd();

        void Stop();

        LongCountEdsProcessor EdsLongCountManager { get; }

        bool IsStillProcessing { get; }
        bool IsBaseCountStillProcessing { get; }
        bool AllBaseCountBatchesAreQueued { get; set; }
        bool Initialized { get; }
    }
}
