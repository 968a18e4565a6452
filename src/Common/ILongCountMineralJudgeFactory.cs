/*
 * Contract for building a long-count mineral judge from dataset parameters, a mineral reference
 * database context factory, the SEM configuration and the EDS calibration.
 */
using Fenvaza.Interface.Dataset.Parameters;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.Database;

namespace Fenvaza.Bruker.Common
{
    public interface ILongCountMineralJudgeFactory
    {
        ILongCountMineralJudge Create(
            IDataSetParameters dataSetParameters,
            IMineralReferenceDbContextFactory mreDbFactory,
            ISemConfiguration configuration,
            IEdsSystemCalibration calibration
        );
    }
}
