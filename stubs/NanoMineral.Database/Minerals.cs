// Stand-in for the NanoMineral mineral libraries: a recipe's mineral reference data (one variation per mineral for a
// SEM configuration), the mineral database with one solid solution per mineral, the compositional flatten engine and
// the mineral analyser that matches a spectrum's element fractions to the closest mineral.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using Fei.Applications.NanoMineral.BasicTypes.XrayAnalysis;
using Fei.Applications.NanoMineral.Database;
using Fei.Applications.NanoMineral.Database.MineralReferenceData;
using Fei.Applications.NanoMineral.ProcessingTypes;
using Fei.XrayAnalysis.NanoMineralAnalysis;
using NanoMineralModel.MineralDatabase;
using NanoMineralModel.SampleProperties;
using QemScan.Measurement.XraySpectrumAnalysis;

namespace Fei.Applications.NanoMineral.BasicTypes.MineralDatabase
{
    public class MineralDatabaseEntry
    {
        public MineralDatabaseEntry(MineralId id, string name, IReadOnlyDictionary<int, double> elementWeightFractions, bool longAcquistion)
        {
            Id = id;
            Name = name;
            ElementWeightFractions = elementWeightFractions;
            LongAcquistion = longAcquistion;
        }

        public MineralId Id { get; }
        public string Name { get; }
        public IReadOnlyDictionary<int, double> ElementWeightFractions { get; }
        public bool LongAcquistion { get; }
    }

    /// <summary>A solid solution: its end members and its compositional range, which classifies only when enabled.</summary>
    public class SolidSolutionEntry
    {
        public SolidSolutionEntry(SolidSolutionName name, IEnumerable<MineralDatabaseEntry> endMembers)
        {
            Name = name;
            EndMembers = endMembers.ToList();
            CompositionalRange = new CompositionalRange(name);
        }

        public SolidSolutionName Name { get; }
        public string NameAsString => Name.Name;
        public IReadOnlyList<MineralDatabaseEntry> EndMembers { get; }
        public ICompositionalRange CompositionalRange { get; }
        public bool CompositionalRangeEnabled { get; set; }
        public override string ToString() => NameAsString;
    }
}

namespace NanoMineralModel.SampleProperties
{
    public interface IMineralDatabase
    {
        IReadOnlyList<SolidSolutionEntry> SolidSolutions { get; }
        /// <summary>Adds the mineral with a solid solution of its own name (disabled until enabled).</summary>
        void AddMineral(MineralDatabaseEntry mineral);
        SolidSolutionEntry GetSolidSolution(SolidSolutionName name);
        IEnumerable<SolidSolutionEntry> GetSolidSolutionsForEndMember(MineralId endMemberId);
        void SetAllCompositionalRangesEnabled();
    }

    public class MineralDatabase : IMineralDatabase
    {
        private readonly List<SolidSolutionEntry> solidSolutions = new List<SolidSolutionEntry>();

        public IReadOnlyList<SolidSolutionEntry> SolidSolutions => solidSolutions;

        public void AddMineral(MineralDatabaseEntry mineral)
        {
            var name = new SolidSolutionName(mineral.Name);
            if (GetSolidSolution(name) != null)
            {
                throw new InvalidOperationException($"The mineral database already has a solid solution {name}");
            }

            solidSolutions.Add(new SolidSolutionEntry(name, new[] { mineral }));
        }

        /// <summary>The solid solution of that name; null when there is none.</summary>
        public SolidSolutionEntry GetSolidSolution(SolidSolutionName name)
        {
            return solidSolutions.FirstOrDefault(s => s.Name.Equals(name));
        }

        public IEnumerable<SolidSolutionEntry> GetSolidSolutionsForEndMember(MineralId endMemberId)
        {
            return solidSolutions.Where(s => s.EndMembers.Any(m => m.Id == endMemberId)).ToList();
        }

        public void SetAllCompositionalRangesEnabled()
        {
            solidSolutions.ForEach(s => s.CompositionalRangeEnabled = true);
        }
    }
}

namespace Fei.Applications.NanoMineral.BasicTypes.SolidSolutions
{
    /// <summary>Keeps an end member's fraction within 0..1.</summary>
    public class ShrekMineralEndMemberClamp
    {
        public double Clamp(double fraction) => double.IsNaN(fraction) ? 0 : Math.Max(0, Math.Min(1, fraction));
    }

    /// <summary>Shares each matched mineral's (clamped) fraction among the enabled solid solutions it is an end member of.</summary>
    public class CompositionalFlattenEngine : ICompositionalFlattenEngine
    {
        private readonly IMineralDatabase mineralDatabase;
        private readonly ShrekMineralEndMemberClamp clamp;

        public CompositionalFlattenEngine(IMineralDatabase mineralDatabase, ShrekMineralEndMemberClamp clamp)
        {
            this.mineralDatabase = mineralDatabase;
            this.clamp = clamp;
        }

        public IReadOnlyDictionary<ICompositionalRange, double> Flatten(IMineralCombinationMatch match)
        {
            var result = new Dictionary<ICompositionalRange, double>();
            foreach (var mineral in match?.MineralFractions ?? new Dictionary<MineralId, double>())
            {
                var solidSolutions = mineralDatabase.GetSolidSolutionsForEndMember(mineral.Key).Where(s => s.CompositionalRangeEnabled).ToList();
                foreach (var solidSolution in solidSolutions)
                {
                    result.TryGetValue(solidSolution.CompositionalRange, out var before);
                    result[solidSolution.CompositionalRange] = before + clamp.Clamp(mineral.Value) / solidSolutions.Count;
                }
            }

            return result;
        }
    }
}

namespace NanoMineralModel.Measurements.Maps
{
    public class ImageRegion
    {
        public ImageRegion(Rectangle bounds)
        {
            Bounds = bounds;
        }

        public Rectangle Bounds { get; }
    }

    /// <summary>An X-ray position of a map that has no measurement (yet).</summary>
    public class UnmeasuredXRayPosition
    {
        public UnmeasuredXRayPosition(Point position, ImageRegion region)
        {
            Position = position;
            Region = region;
        }

        public Point Position { get; }
        public ImageRegion Region { get; }
    }
}

namespace Fei.Applications.NanoMineral.Database.MineralReferenceData
{
    /// <summary>A mineral as expected under one SEM configuration: its weight fractions over the elements that have references.</summary>
    public class MineralDatabaseVariation
    {
        public MineralDatabaseVariation(MineralDatabaseEntry referenceMineralEntry, IReadOnlyDictionary<int, double> expectedElementFractions)
        {
            ReferenceMineralEntry = referenceMineralEntry;
            ExpectedElementFractions = expectedElementFractions;
        }

        public MineralDatabaseEntry ReferenceMineralEntry { get; }
        public IReadOnlyDictionary<int, double> ExpectedElementFractions { get; }
    }

    public interface IMineralReferenceData
    {
        ISemConfiguration Configuration { get; }
        IReadOnlyList<MineralDatabaseVariation> MineralDatabaseVariations { get; }
        /// <summary>Atomic number to the configuration's reference spectrum.</summary>
        IReadOnlyDictionary<uint, ISpectrumForClassification<long>> ElementReferences { get; }
        void UpdateMineralDatabase(IMineralDatabase mineralDatabase);
        /// <summary>Gives the analysers the references (and the mineral analyser the minerals); either may be null.</summary>
        void ApplyToAnalyzers(NanoMineralAnalyser mineralAnalyser, SpectralAnalysisEngine elementAnalyser, IEdsSystemCalibration calibration);
    }

    public class MineralReferenceData : IMineralReferenceData
    {
        public MineralReferenceData(ISemConfiguration configuration, IReadOnlyList<MineralDatabaseVariation> variations,
            IReadOnlyDictionary<uint, ISpectrumForClassification<long>> elementReferences)
        {
            Configuration = configuration;
            MineralDatabaseVariations = variations;
            ElementReferences = elementReferences;
        }

        public ISemConfiguration Configuration { get; }
        public IReadOnlyList<MineralDatabaseVariation> MineralDatabaseVariations { get; }
        public IReadOnlyDictionary<uint, ISpectrumForClassification<long>> ElementReferences { get; }

        public void UpdateMineralDatabase(IMineralDatabase mineralDatabase)
        {
            foreach (var variation in MineralDatabaseVariations)
            {
                mineralDatabase.AddMineral(variation.ReferenceMineralEntry);
            }
        }

        public void ApplyToAnalyzers(NanoMineralAnalyser mineralAnalyser, SpectralAnalysisEngine elementAnalyser, IEdsSystemCalibration calibration)
        {
            mineralAnalyser?.SetReferenceData(this, calibration);
            if (elementAnalyser != null)
            {
                elementAnalyser.SetReferencesForConfiguration(Configuration, ElementReferences.ToDictionary(r => r.Key, r => r.Value));
                elementAnalyser.CalibrateElementalStandards(calibration?.CurrentMnFwhmKv ?? 0);
            }
        }
    }

    public interface IElementSpectraService
    {
        /// <summary>The element references (atomic number to spectrum) of the MRE configuration identical to the given one.</summary>
        Dictionary<uint, ISpectrumForClassification<long>> GetElementReferences(IMreDbContext mreDb, ISemConfiguration configuration);
    }

    public class ElementSpectraService : IElementSpectraService
    {
        public Dictionary<uint, ISpectrumForClassification<long>> GetElementReferences(IMreDbContext mreDb, ISemConfiguration configuration)
        {
            return mreDb.ElementReferenceSpectra
                .Where(r => configuration.IsIdenticalTo(r.SystemConfig))
                .ToDictionary(r => r.AtomicNumber, r => r.SpectrumForClassification);
        }
    }

    public interface IMineralCalculationService
    {
        MineralDatabaseVariation ComputeVariation(MineralDatabaseEntry mineral, IEnumerable<int> measurableElements);
    }

    public class MineralCalculationService : IMineralCalculationService
    {
        /// <summary>The mineral's weight fractions over the measurable elements, renormalised to 1.</summary>
        public MineralDatabaseVariation ComputeVariation(MineralDatabaseEntry mineral, IEnumerable<int> measurableElements)
        {
            var measurable = new HashSet<int>(measurableElements);
            var fractions = mineral.ElementWeightFractions.Where(e => measurable.Contains(e.Key) && e.Value > 0).ToList();
            var total = fractions.Sum(e => e.Value);
            return new MineralDatabaseVariation(mineral, fractions.ToDictionary(e => e.Key, e => total > 0 ? e.Value / total : 0));
        }
    }

    public interface IMineralReferenceDataLoader
    {
        IMineralReferenceData LoadRecipeAndComputeVariations(IMreDbContext mreDb, Guid recipeId, ISemConfiguration configuration);
    }

    public interface IMineralReferenceDataLoaderFactory
    {
        IMineralReferenceDataLoader CreateFromMineralReferenceDatabase();
    }

    public class MineralReferenceDataLoaderFactory : IMineralReferenceDataLoaderFactory
    {
        public MineralReferenceDataLoaderFactory(IMineralReferenceDbContextFactory mreDbFactory, IElementSpectraService elementSpectraService,
            IMineralCalculationService mineralCalculationService, INearbyMineralFinderService nearbyMineralFinderService)
        {
            MreDbFactory = mreDbFactory;
            ElementSpectraService = elementSpectraService;
            MineralCalculationService = mineralCalculationService;
            NearbyMineralFinderService = nearbyMineralFinderService;
        }

        public IMineralReferenceDbContextFactory MreDbFactory { get; }
        public IElementSpectraService ElementSpectraService { get; }
        public IMineralCalculationService MineralCalculationService { get; }
        public INearbyMineralFinderService NearbyMineralFinderService { get; }

        public IMineralReferenceDataLoader CreateFromMineralReferenceDatabase()
        {
            return new MineralReferenceDataLoader(ElementSpectraService, MineralCalculationService);
        }

        private sealed class MineralReferenceDataLoader : IMineralReferenceDataLoader
        {
            private readonly IElementSpectraService elementSpectraService;
            private readonly IMineralCalculationService mineralCalculationService;

            public MineralReferenceDataLoader(IElementSpectraService elementSpectraService, IMineralCalculationService mineralCalculationService)
            {
                this.elementSpectraService = elementSpectraService;
                this.mineralCalculationService = mineralCalculationService;
            }

            public IMineralReferenceData LoadRecipeAndComputeVariations(IMreDbContext mreDb, Guid recipeId, ISemConfiguration configuration)
            {
                var recipe = mreDb.RecipesList.FirstOrDefault(r => r.Id == recipeId)
                    ?? throw new InvalidOperationException($"The MRE database has no recipe {recipeId}");
                var references = elementSpectraService.GetElementReferences(mreDb, configuration);
                if (references.Count == 0)
                {
                    throw new InvalidOperationException($"The MRE database has no element references for {configuration}");
                }

                var variations = recipe.RuleSets
                    .Select(rs => mineralCalculationService.ComputeVariation(rs.Mineral, references.Keys.Select(z => (int)z)))
                    .ToList();
                return new MineralReferenceData(configuration, variations, references);
            }
        }
    }
}

namespace Fei.XrayAnalysis.NanoMineralAnalysis
{
    public struct NanoMineralAnalyserSettings
    {
        /// <summary>1: single minerals; 2 or more: two-mineral mixtures are tried too.</summary>
        public int MaxNumMineralsPerSpectrum { get; set; }
        /// <summary>Smallest spectral match (0..1) that classifies; below it the spectrum stays unclassified.</summary>
        public double UnclassifiedSpectralMatchThreshold { get; set; }
    }

    /// <summary>
    /// Quantifies the spectrum with the configuration's element references (SpectralAnalysisEngine, one copy per thread) and
    /// matches its element fractions to the minerals: match = 1 - half the summed absolute differences of the fractions.
    /// </summary>
    public sealed class NanoMineralAnalyser : INanoMineralAnalyser, IDisposable
    {
        private const int MixtureSteps = 20;
        /// <summary>Elements below this fraction of a spectrum are taken for noise, as the element classification does.</summary>
        private const double MinimumElementFraction = 0.05;
        private List<MineralDatabaseVariation> minerals = new List<MineralDatabaseVariation>();
        private ThreadLocal<SpectralAnalysisEngine> engines;

        public NanoMineralAnalyserSettings Settings { get; set; } =
            new NanoMineralAnalyserSettings { MaxNumMineralsPerSpectrum = 1, UnclassifiedSpectralMatchThreshold = 0.8 };

        public void SetReferenceData(IMineralReferenceData referenceData, IEdsSystemCalibration calibration)
        {
            var prototype = new SpectralAnalysisEngine { MinimumTemplateEnergyKv = 0.2, MinimumElementConcentrationThreshold = MinimumElementFraction };
            referenceData.ApplyToAnalyzers(null, prototype, calibration);
            minerals = referenceData.MineralDatabaseVariations.ToList();
            engines?.Dispose();
            engines = new ThreadLocal<SpectralAnalysisEngine>(() => new SpectralAnalysisEngine(prototype));
        }

        /// <summary>The closest mineral (or two-mineral mixture) at or above the threshold; null when there is none.</summary>
        public IMineralCombinationMatch AnalyseSpectrum(ISpectrumForClassification<long> spectrum)
        {
            if (engines == null)
            {
                throw new InvalidOperationException("The analyser has no mineral reference data");
            }

            var composition = engines.Value.AnalyseSpectrum(spectrum).FirstOrDefault();
            if (composition == null || composition.MineralComposition.Count == 0)
            {
                return null;
            }

            var measured = composition.MineralComposition.ToDictionary(e => e.Key, e => e.Value.PeakRatio.Concentration);
            var best = minerals
                .Select(m => new { Fractions = new Dictionary<MineralId, double> { { m.ReferenceMineralEntry.Id, 1.0 } }, Match = Match(measured, m.ExpectedElementFractions) })
                .OrderByDescending(c => c.Match)
                .FirstOrDefault();

            if (Settings.MaxNumMineralsPerSpectrum > 1)
            {
                for (var a = 0; a < minerals.Count; a++)
                {
                    for (var b = a + 1; b < minerals.Count; b++)
                    {
                        for (var step = 1; step < MixtureSteps; step++)
                        {
                            var share = (double)step / MixtureSteps;
                            var mixture = Mix(minerals[a].ExpectedElementFractions, minerals[b].ExpectedElementFractions, share);
                            var match = Match(measured, mixture);
                            if (best == null || match > best.Match)
                            {
                                best = new
                                {
                                    Fractions = new Dictionary<MineralId, double>
                                    {
                                        { minerals[a].ReferenceMineralEntry.Id, share }, { minerals[b].ReferenceMineralEntry.Id, 1 - share }
                                    },
                                    Match = match
                                };
                            }
                        }
                    }
                }
            }

            return best == null || best.Match < Settings.UnclassifiedSpectralMatchThreshold ? null : new MineralCombinationMatch(best.Fractions, best.Match);
        }

        public void Dispose()
        {
            engines?.Dispose();
            engines = null;
        }

        private static double Match(IReadOnlyDictionary<int, double> measured, IReadOnlyDictionary<int, double> expected)
        {
            var difference = measured.Keys.Union(expected.Keys)
                .Sum(z => Math.Abs((measured.TryGetValue(z, out var m) ? m : 0) - (expected.TryGetValue(z, out var e) ? e : 0)));
            return 1 - difference / 2;
        }

        private static Dictionary<int, double> Mix(IReadOnlyDictionary<int, double> a, IReadOnlyDictionary<int, double> b, double shareOfA)
        {
            return a.Keys.Union(b.Keys).ToDictionary(z => z,
                z => shareOfA * (a.TryGetValue(z, out var x) ? x : 0) + (1 - shareOfA) * (b.TryGetValue(z, out var y) ? y : 0));
        }
    }
}
