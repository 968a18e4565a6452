/*
 * Result of classifying a spectrum: a solid solution name and an unknown flag.
 */
using Fei.Applications.NanoMineral.BasicTypes;

namespace Fenvaza.Bruker.Common
{
    public interface IClassificationResult
    {
        SolidSolutionName SolidSolutionName { get; }

        bool IsUnknown { get; }
    }
}
