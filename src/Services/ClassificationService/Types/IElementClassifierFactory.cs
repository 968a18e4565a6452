/*
 * Contract for creating an element classifier from a reference database context factory, the SEM
 * configuration and the EDS calibration.
 */
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.Database;

namespace Fenvaza.Bruker.Services.ClassificationService.Types
{
    public interface IElementClassifierFactory
    {
        IElementClassifier CreateClassifier(
            IMineralReferenceDbContextFactory mineralReferenceDbContextFactory,
            ISemConfiguration configuration,
            IEdsSystemCalibration calibration);
    }
}
