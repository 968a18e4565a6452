/*
 * Classifies a single measured spectrum against one mineral combination match. It converts the
 * acquisition settings to milliseconds and square micrometres, passes everything to
 * PointClassificationResult.Create, and wraps the outcome as a ClassificationResult.
 */
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.SolidSolutions;
using Fei.Applications.NanoMineral.BasicTypes.XrayAnalysis;
using Fei.Applications.NanoMineral.ProcessingTypes;
using Fenvaza.Interface.Dataset.Parameters;
using NanoMineralModel.Measurements.Maps;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Fenvaza.Bruker.Common
{
    public class ClassificationResultCalculator : IClassificationResultCalculator
    {
        private ICompositionalFlattenEngine compositionalFlattenEngine;

        public ClassificationResultCalculator(ICompositionalFlattenEngine compositionalFlattenEngine)
        {
            this.compositionalFlattenEngine = compositionalFlattenEngine;
        }

        /// <summary>
        /// One fixed position at the origin with an empty region is shared by every call, because
        /// no per-call position is passed in.
        /// </summary>
        private static readonly UnmeasuredXRayPosition xrayPosition = new UnmeasuredXRayPosition(new Point(), new ImageRegion(new Rectangle()));

        public IClassificationResult Calculate(IMineralCombinationMatch mineralMatch, ISpectrum measuredSpectrum, IDataSetParameters dataSetParameters)
        {
            var data = new List<IMineralCombinationMatch>() { mineralMatch };
            // Dwell time is held in seconds, so 0.01 s becomes 10 ms here.
            var dwellTimeInMs = dataSetParameters.DwellTime.Value * 1000;
            // Spacing is held in metres, converted to micrometres and squared: 2e-6 m gives 2 µm
            // and an area of 4 µm².
            var xrayAreaUm2 = Math.Pow(dataSetParameters.XRaySpacing.Value * 1000000, 2);
            var classifiedPoint = PointClassificationResult.Create(compositionalFlattenEngine, xrayPosition, data, measuredSpectrum, dwellTimeInMs, xrayAreaUm2);
            // An empty concentration list yields the unknown result rather than reading the
            // point's dominant compositional range.
            if (classifiedPoint.RawMineralConcentrations.Count == 0)
            {
                return ClassificationResult.CreateUnknownResult();
            }

            return new ClassificationResult(classifiedPoint);
        }
    }
}
