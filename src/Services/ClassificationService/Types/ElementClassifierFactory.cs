/*
 * Builds a new ElementClassifier on every call, so each classifier loads and calibrates its own
 * reference data from the given database factory, configuration and calibration.
 */
using Fei.Applications.NanoMineral.Database;
using Fei.Applications.NanoMineral.BasicTypes;

namespace Fenvaza.Bruker.Services.ClassificationService.Types
{
    public class ElementClassifierFactory : IElementClassifierFactory
    {
        public IElementClassifier CreateClassifier(IMineralReferenceDbContextFactory mineralReferenceDbContextFactory, ISemConfiguration configuration, IEdsSystemCalibration calibration)
        {
            return new ElementClassifier(mineralReferenceDbContextFactory, configuration, calibration);
        }
    }
}
