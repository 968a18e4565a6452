/*
 * Internal contract that acquires a dataset under the given parameters, with cancellation, and
 * reports the long-count dwell time.
 */
using System.Threading;
using Fenvaza.Bruker.FenvazaModel.DatasetModel;
using Fenvaza.Interface.Dataset;

namespace Fenvaza.Bruker.Services.AcquisitionService
{
    internal interface IAcquisitionService
    {
        AcquisitionResults Acquire(
            Dataset dataset,
            IAcquisitionParameters acquisitionParameters,
            CancellationToken cancelToken);

        double LongCountDwellTime { get; }
    }
}
