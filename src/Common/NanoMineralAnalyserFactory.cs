/*
 * Creates an analyser that is loaded with the recipe's reference data and reports at most one
 * mineral per spectrum. Spectra whose match falls below the given threshold are left unclassified.
 */
using Fei.Applications.NanoMineral.Database.MineralReferenceData;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.XrayAnalysis;
using Fei.XrayAnalysis.NanoMineralAnalysis;

namespace Fenvaza.Bruker.Common
{
    public class NanoMineralAnalyserFactory : INanoMineralAnalyserFactory
    {
        public INanoMineralAnalyser CreateBasicAnalyser(IEdsSystemCalibration systemCalibration, IMineralReferenceData mineralReferenceData, double unclassifiedSpectralMatchThreshold)
        {
            var nanoMineralAnalyser = new NanoMineralAnalyser();

            // Reference data is applied before the settings are changed, and null is passed for
            // the second analyser argument.
            mineralReferenceData.ApplyToAnalyzers(nanoMineralAnalyser, null, systemCalibration);

            // Settings is read, changed and assigned back, so the changes take effect even if the
            // getter returns a copy.
            var settings = nanoMineralAnalyser.Settings;
            settings.MaxNumMineralsPerSpectrum = 1;
            settings.UnclassifiedSpectralMatchThreshold = unclassifiedSpectralMatchThreshold;
            nanoMineralAnalyser.Settings = settings;
            return nanoMineralAnalyser;
        }
    }
}
