/*
 * Contract for creating a basic mineral analyser from an EDS calibration, mineral reference data
 * and a threshold for unclassified spectral matches.
 */
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.XrayAnalysis;
using Fei.Applications.NanoMineral.Database.MineralReferenceData;

namespace Fenvaza.Bruker.Common
{
    public interface INanoMineralAnalyserFactory
    {
        INanoMineralAnalyser CreateBasicAnalyser(
            IEdsSystemCalibration systemCalibration,
            IMineralReferenceData mineralReferenceData,
            double unclassifiedSpectralMatchThreshold);
    }
}
