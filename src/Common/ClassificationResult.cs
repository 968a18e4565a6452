/*
 * Holds the outcome of classifying one point: either the solid solution taken from the point's
 * dominant compositional range, or a marker that no classification was found.
 */
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.ProcessingTypes;

namespace Fenvaza.Bruker.Common
{
    public class ClassificationResult : IClassificationResult
    {
        public SolidSolutionName SolidSolutionName { get; }
        public bool IsUnknown { get; private set; }

        /// <summary>
        /// Only reached through CreateUnknownResult, so SolidSolutionName stays unset on unknown
        /// results.
        /// </summary>
        private ClassificationResult()
        {
            IsUnknown = true;
        }

        public ClassificationResult(IClassifiedPoint classifiedPoint)
        {
            IsUnknown = false;
            SolidSolutionName = classifiedPoint.DominantCompositionalRange.EncompassingSolidSolution;
        }

        public static ClassificationResult CreateUnknownResult()
        {
            return new ClassificationResult();
        }
    }
}
