/*
 * Decides, for each measured spectrum, whether the point needs a long acquisition and what minimum
 * photon count to use. The constructor builds a spectrum analyser with a match threshold. It
 * collects every solid solution that has an end member flagged for long acquisition, and records
 * each one's photon minimum from the recipe rules, using the recipe-wide target when a rule has
 * none. ShouldPerformLongCountAtMeasuredPoint then analyses and classifies a spectrum, looks up
 * its solid solution and checks it against that set. Dispose releases the analyser.
 */
using Fenvaza.Bruker.Services;
using Fei.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Fei.Applications.NanoMineral.Database;
using Fei.Applications.NanoMineral.Database.MineralReferenceData;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.XrayAnalysis;
using Fei.Applications.NanoMineral.BasicTypes.SolidSolutions;
using NanoMineralModel.SampleProperties;
using System;
using System.Linq;
using System.Collections.Generic;
using LoggingService = Fenvaza.Bruker.Services.LoggingService;

namespace Fenvaza.Bruker.Common
{
    public class JudgeDredd : ILongCountMineralJudge, IDisposable
    {
        /// <summary>
        /// Filled together with minimumPhotonCountPerSolidSolution: every entry added here gets a
        /// dictionary entry in the same step, so the two key sets always match.
        /// </summary>
        private readonly HashSet<SolidSolutionEntry> longCountSolidSolutions;
        private readonly INanoMineralAnalyser nanoMineralAnalyser;
        private readonly IClassificationResultCalculator classificationResultCalculator;
        private readonly Fenvaza.Interface.Dataset.Parameters.IDataSetParameters dataSetParameters;
        private readonly IMineralDatabase mineralDatabase;
        /// <summary>
        /// Written only during construction, by GetSolidSolutionsContainingMinerals; outside code
        /// sees it only through the read-only property.
        /// </summary>
        private readonly Dictionary<SolidSolutionEntry, int> minimumPhotonCountPerSolidSolution = new Dictionary<SolidSolutionEntry, int>();

        /// <summary>
        /// Serves two purposes: it is the out value when no long count is needed, and it is the
        /// fallback for rule sets that give no minimum of their own.
        /// </summary>
        private int recipeGlobalTargetPhotonCount;
        private bool disposed;

        public bool AnyLongCountMineralDefined { get; }

        public IReadOnlyDictionary<SolidSolutionEntry, int> MinimumPhotonCountPerSolidSolution { get { return minimumPhotonCountPerSolidSolution; } }

        public JudgeDredd(
            INanoMineralAnalyserFactory nanoMineralAnalyserFactory,
            IMineralReferenceData mineralReferenceData,
            IMineralDatabase mineralDatabase,
            IEdsSystemCalibration systemCalibration,
            Fenvaza.Interface.Dataset.Parameters.IDataSetParameters dataSetParameters,
            IClassificationResultCalculator classificationResultCalculator,
            float? minimumMineralMatch,
            int targetPhotonCount,
            List<IRuleSet> recipeRules)
        {
            this.mineralDatabase = mineralDatabase;
            this.dataSetParameters = dataSetParameters;
            this.classificationResultCalculator = classificationResultCalculator;
            // Must be assigned before GetLongCountSolidSolutions runs below, because that method
            // reads it as the fallback photon minimum.
            this.recipeGlobalTargetPhotonCount = targetPhotonCount;

            // A supplied value replaces this default without scaling, so it is on the same
            // fraction scale: 0.8 is logged as 80%.
            double minUnclassifiedSpectralMatchThreshold = 0.8;

            if (!minimumMineralMatch.HasValue)
            {
                LoggingService.Log.Info($"Judge Dredd - no minimum mineral match % passed. Using default of {minUnclassifiedSpectralMatchThreshold * 100.0}%");
            }
            else
            {
                minUnclassifiedSpectralMatchThreshold = minimumMineralMatch.Value;
            }

            this.nanoMineralAnalyser = nanoMineralAnalyserFactory.CreateBasicAnalyser(systemCalibration, mineralReferenceData, minUnclassifiedSpectralMatchThreshold);

            // AnyLongCountMineralDefined is taken from this set right after it is built, and the
            // set never changes afterwards.
            this.longCountSolidSolutions = GetLongCountSolidSolutions(mineralReferenceData, recipeRules);
            this.AnyLongCountMineralDefined = this.longCountSolidSolutions.Any();

            LogListOfLongCountSolidSolutions(longCountSolidSolutions);
        }

        public List<SolidSolutionEntry> GetListOfLongCountSolidSolutions()
        {
            return this.longCountSolidSolutions.ToList();
        }

        /// <summary>
        /// Returns false, with the recipe-wide target as the out value, when analysis finds no
        /// match, when classification is unknown, or when the solid solution is not flagged.
        /// </summary>
        public bool ShouldPerformLongCountAtMeasuredPoint(Fei.Applications.NanoMineral.BasicTypes.ISpectrum mineralSpectrum, out int minimumPhotonCount)
        {
            minimumPhotonCount = this.recipeGlobalTargetPhotonCount;
            IMineralCombinationMatch mineralAnalysisMatch = nanoMineralAnalyser.AnalyseSpectrum(mineralSpectrum.SpectrumForClassification);

            //figure out if the nanominAnalysis hit the database
            if (mineralAnalysisMatch == null)
            {
                return false;
            }

            var classificationResult = this.classificationResultCalculator.Calculate(mineralAnalysisMatch, mineralSpectrum, this.dataSetParameters);

            if (classificationResult.IsUnknown)
            {
                return false;
            }

            // The lookup goes by the classified solid solution's name on the same database that
            // built the set, so Contains below compares entries from the same source.
            SolidSolutionEntry solidSolution = mineralDatabase.GetSolidSolution(classificationResult.SolidSolutionName);

            var shouldDoLongAcq = this.longCountSolidSolutions.Contains(solidSolution);

            if(shouldDoLongAcq)
            {
                // This indexer cannot miss, because every member of the set was given a dictionary
                // entry when it was added.
                minimumPhotonCount = this.minimumPhotonCountPerSolidSolution[solidSolution];
            }

            return shouldDoLongAcq;
        }

        private HashSet<SolidSolutionEntry> GetLongCountSolidSolutions(IMineralReferenceData mineralReferenceData, List<IRuleSet> recipeRules)
        {
            // A mineral that appears in several variations is yielded several times here; the set
            // check in the next method makes the repeats harmless.
            var longAcqMinerals = mineralReferenceData.MineralDatabaseVariations
                .Where(mdv => mdv.ReferenceMineralEntry.LongAcquistion)
                .Select(mdv => mdv.ReferenceMineralEntry);

            return GetSolidSolutionsContainingMinerals(longAcqMinerals, recipeRules);
        }

        private HashSet<SolidSolutionEntry> GetSolidSolutionsContainingMinerals(IEnumerable<MineralDatabaseEntry> minerals, List<IRuleSet> recipeRules)
        {
            var solidSolutionSet = new HashSet<SolidSolutionEntry>();

            foreach (var mineral in minerals)
            {
                // A solid solution can hold several flagged minerals, and the first one processed
                // decides its minimum. For example, if end members A (rule 5000) and B (rule 8000)
                // share solid solution S and A comes first, S gets 5000.
                foreach (var solidSolution in mineralDatabase.GetSolidSolutionsForEndMember(mineral.Id))
                {
                    if (!solidSolutionSet.Contains(solidSolution))
                    {
                        solidSolutionSet.Add(solidSolution);

                        // Rules are matched to minerals by comparing GUIDs.
                        var mineralRuleSet = recipeRules.FirstOrDefault(rr => rr.MineralId == mineral.Id.AsGuid);

                        if (mineralRuleSet == null)
                        {
                            // Throwing here aborts construction, so a single flagged mineral with
                            // no rule means no judge is created.
                            throw new Exception("Missing recipe rule for mineral! This should not be possible.");
                        }

                        // A rule with a null minimum falls back to the recipe-wide target, e.g.
                        // null with a target of 3000 stores 3000.
                        var minPhotonCount = mineralRuleSet.LongAcquisitionMinimumPhotons ?? this.recipeGlobalTargetPhotonCount;
                        this.minimumPhotonCountPerSolidSolution.Add(solidSolution, minPhotonCount);
                    }
                }
            }

            return solidSolutionSet;
        }

        /// <summary>
        /// This will LOG the list of solid solutions the JudgeDredd is configured for.
        /// This will not cause the samples to run long acq.
        /// </summary>
        private void LogListOfLongCountSolidSolutions(ICollection<SolidSolutionEntry> solidSolutions)
        {
            // Names are sorted by their lower-cased form, and a newline is appended after each
            // one.
            var logString = $"Judge Dredd is looking for these {solidSolutions.Count} solid solutions:";

            foreach (var solidSolution in solidSolutions.OrderBy(s => s.NameAsString.ToLower()))
            {
                logString += $"{solidSolution.NameAsString}\n";
            }

            LoggingService.Log.Info(logString);
        }

        public void Dispose()
        {
            // Finalization is suppressed because everything this object owns is released in
            // Dispose(true).
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // The disposed flag makes repeated Dispose calls do nothing after the first.
            if (disposing && !disposed)
            {
                ((IDisposable)nanoMineralAnalyser)?.Dispose();
                disposed = true;
            }
        }
    }
}
