/*
 * Builds a JudgeDredd for the recipe named in the data-set parameters, or returns null when no
 * recipe has that name. Inside one database connection it loads the recipe's reference data with
 * variations, fills a new mineral database with every compositional range enabled, and builds a
 * classification calculator over it. It then wraps each recipe rule set for the judge. The
 * connection is disposed once the judge has been built.
 */
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.Database;
using Fei.Applications.NanoMineral.Database.MineralReferenceData;
using Fei.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Fei.Applications.NanoMineral.BasicTypes.SolidSolutions;
using System.Linq;
using NanoMineralModel.SampleProperties;
using Fenvaza.Interface.Dataset.Parameters;

namespace Fenvaza.Bruker.Common
{
    public class LongCountMineralJudgeFactory : ILongCountMineralJudgeFactory
    {
        private IMineralReferenceDataLoaderFactory mineralReferenceDataLoaderFactory;

        public LongCountMineralJudgeFactory(IMineralReferenceDataLoaderFactory mineralReferenceDataLoaderFactory)
        {
            this.mineralReferenceDataLoaderFactory = mineralReferenceDataLoaderFactory;
        }

        public ILongCountMineralJudge Create(IDataSetParameters dataSetParameters, IMineralReferenceDbContextFactory mreDbFactory, ISemConfiguration configuration, IEdsSystemCalibration calibration)
        {
            ILongCountMineralJudge judge = null;

            using (var mreDb = mreDbFactory.Connect())
            {
                // Matching is by exact name, and only the first matching recipe is used.
                var dbRecipe = mreDb.RecipesList.FirstOrDefault(r => r.Name == dataSetParameters.ProcessingRecipe.Value);

                if (dbRecipe == null)
                {
                    // A missing recipe gives null rather than an exception, and the using block
                    // still closes the connection.
                    return null;
                }

                var recipeId = dbRecipe.Id;

                var mreDataLoader = this.mineralReferenceDataLoaderFactory.CreateFromMineralReferenceDatabase();

                var mineralReferenceData = mreDataLoader.LoadRecipeAndComputeVariations(mreDb, recipeId, configuration);

                IMineralDatabase mineralDatabase = new MineralDatabase();
                // The mineral database starts empty and takes all of its content from the loaded
                // reference data.
                mineralReferenceData.UpdateMineralDatabase(mineralDatabase);
                mineralDatabase.SetAllCompositionalRangesEnabled();

                // The classifier runs on the same mineral database the judge uses for
                // solid-solution lookups, so names resolve against one source.
                var classificationResultCalculator = new ClassificationResultCalculator(new CompositionalFlattenEngine(mineralDatabase, new ShrekMineralEndMemberClamp()));

                judge = new JudgeDredd(
                    nanoMineralAnalyserFactory: new NanoMineralAnalyserFactory(),
                    mineralReferenceData: mineralReferenceData,
                    mineralDatabase: mineralDatabase,
                    systemCalibration: calibration,
                    dataSetParameters: dataSetParameters,
                    classificationResultCalculator: classificationResultCalculator,
                    minimumMineralMatch: dbRecipe.LongAcquisitionSpectralMatchThreshold,
                    targetPhotonCount: dbRecipe.LongAcquisitionMinimumPhotons,
                    recipeRules: dbRecipe.RuleSets.Select(rs => new NanominMineralRuleSet(rs)).Cast<IRuleSet>().ToList());
            }

            return judge;
        }
    }
}
