// Stand-in for the NanoMineral X-ray analysis and processing types: element compositions of a spectrum,
// mineral matches of a spectrum and the classification of a point into compositional ranges (solid solutions).
using System;
using System.Collections.Generic;
using System.Linq;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.XrayAnalysis;

namespace Fei.Applications.NanoMineral.BasicTypes.XrayAnalysis
{
    /// <summary>Intensity ratio of an element's peak to its reference, and the concentration derived from it.</summary>
    public class PeakRatio
    {
        public PeakRatio(double netCounts, double kRatio)
        {
            NetCounts = netCounts;
            KRatio = kRatio;
            Concentration = kRatio;
        }

        public double NetCounts { get; }
        public double KRatio { get; }
        /// <summary>Weight fraction (0..1) once the composition is normalised.</summary>
        public double Concentration { get; set; }
    }

    public class ElementData
    {
        public ElementData(int atomicNumber, PeakRatio peakRatio)
        {
            AtomicNumber = atomicNumber;
            PeakRatio = peakRatio;
        }

        public int AtomicNumber { get; }
        public PeakRatio PeakRatio { get; }
    }

    /// <summary>The elements found in a spectrum: atomic number to its data.</summary>
    public class Composition
    {
        public Composition(IEnumerable<ElementData> elements)
        {
            MineralComposition = elements.ToDictionary(e => e.AtomicNumber);
        }

        public Dictionary<int, ElementData> MineralComposition { get; }

        /// <summary>Concentrations in proportion to the k-ratios, summing to 1 (100 %).</summary>
        public void NormaliseResultsTo100()
        {
            var total = MineralComposition.Values.Sum(e => Math.Max(0, e.PeakRatio.KRatio));
            foreach (var element in MineralComposition.Values)
            {
                element.PeakRatio.Concentration = total > 0 ? Math.Max(0, element.PeakRatio.KRatio) / total : 0;
            }
        }
    }

    /// <summary>The minerals (with their fractions) that best explain a spectrum.</summary>
    public interface IMineralCombinationMatch
    {
        IReadOnlyDictionary<MineralId, double> MineralFractions { get; }
        /// <summary>Similarity of the spectrum to the matched combination, 0..1.</summary>
        double SpectralMatch { get; }
    }

    public class MineralCombinationMatch : IMineralCombinationMatch
    {
        public MineralCombinationMatch(IDictionary<MineralId, double> mineralFractions, double spectralMatch)
        {
            MineralFractions = new Dictionary<MineralId, double>(mineralFractions);
            SpectralMatch = spectralMatch;
        }

        public IReadOnlyDictionary<MineralId, double> MineralFractions { get; }
        public double SpectralMatch { get; }
    }

    /// <summary>Matches a spectrum to the minerals of a mineral database; null when nothing matches.</summary>
    public interface INanoMineralAnalyser
    {
        IMineralCombinationMatch AnalyseSpectrum(ISpectrumForClassification<long> spectrum);
    }
}

namespace Fei.Applications.NanoMineral.ProcessingTypes
{
    /// <summary>A compositional range (part of a solid solution).</summary>
    public interface ICompositionalRange
    {
        SolidSolutionName EncompassingSolidSolution { get; }
    }

    public class CompositionalRange : ICompositionalRange
    {
        public CompositionalRange(SolidSolutionName encompassingSolidSolution)
        {
            EncompassingSolidSolution = encompassingSolidSolution;
        }

        public SolidSolutionName EncompassingSolidSolution { get; }
        public override bool Equals(object obj) => obj is CompositionalRange other && Equals(EncompassingSolidSolution, other.EncompassingSolidSolution);
        public override int GetHashCode() => EncompassingSolidSolution?.GetHashCode() ?? 0;
    }

    /// <summary>Turns a mineral match into concentrations of compositional ranges.</summary>
    public interface ICompositionalFlattenEngine
    {
        IReadOnlyDictionary<ICompositionalRange, double> Flatten(IMineralCombinationMatch match);
    }

    public interface IClassifiedPoint
    {
        IReadOnlyDictionary<ICompositionalRange, double> RawMineralConcentrations { get; }
        /// <summary>The range of highest concentration; null when there is none.</summary>
        ICompositionalRange DominantCompositionalRange { get; }
    }

    public class PointClassificationResult : IClassifiedPoint
    {
        private PointClassificationResult(Dictionary<ICompositionalRange, double> concentrations, object xrayPosition, ISpectrum spectrum,
            double dwellTimeInMs, double xrayAreaUm2)
        {
            RawMineralConcentrations = concentrations;
            DominantCompositionalRange = concentrations.OrderByDescending(c => c.Value).Select(c => c.Key).FirstOrDefault();
            XrayPosition = xrayPosition;
            Spectrum = spectrum;
            DwellTimeInMs = dwellTimeInMs;
            XrayAreaUm2 = xrayAreaUm2;
        }

        public IReadOnlyDictionary<ICompositionalRange, double> RawMineralConcentrations { get; }
        public ICompositionalRange DominantCompositionalRange { get; }
        public object XrayPosition { get; }
        public ISpectrum Spectrum { get; }
        public double DwellTimeInMs { get; }
        public double XrayAreaUm2 { get; }

        /// <summary>Sums the flattened concentrations of every match (positive ones only).</summary>
        public static PointClassificationResult Create(ICompositionalFlattenEngine engine, object xrayPosition,
            IEnumerable<IMineralCombinationMatch> matches, ISpectrum spectrum, double dwellTimeInMs, double xrayAreaUm2)
        {
            var concentrations = new Dictionary<ICompositionalRange, double>();
            foreach (var match in (matches ?? Enumerable.Empty<IMineralCombinationMatch>()).Where(m => m != null))
            {
                foreach (var range in engine.Flatten(match).Where(r => r.Value > 0))
                {
                    concentrations.TryGetValue(range.Key, out var before);
                    concentrations[range.Key] = before + range.Value;
                }
            }

            return new PointClassificationResult(concentrations, xrayPosition, spectrum, dwellTimeInMs, xrayAreaUm2);
        }
    }
}
