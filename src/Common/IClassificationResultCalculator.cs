/*
 * Contract for turning a mineral combination match and a measured spectrum, under given dataset
 * parameters, into a classification result.
 */
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.XrayAnalysis;
using Fenvaza.Interface.Dataset.Parameters;

namespace Fenvaza.Bruker.Common
{
    public interface IClassificationResultCalculator
    {
        IClassificationResult Calculate(IMineralCombinationMatch mineralMatch, ISpectrum measuredSpectrum, IDataSetParameters dataSetParameters);
    }
}
