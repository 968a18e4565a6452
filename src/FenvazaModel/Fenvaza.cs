/*
 * Sets up the Bruker integration and exposes its dataset entry points. The constructor fills the
 * shared FenvazaServices registry with factories for logging, NanoMin mineral-database and Bruker
 * services, builds the health-check and about objects, initializes the registered services and
 * then tests the connection in the background. Dataset creation, cloning and lookup go straight to
 * the registered dataset service, and Dispose hands teardown to the registry.
 */
using Fenvaza.Bruker.FenvazaModel.AboutModel;
using Fenvaza.Bruker.FenvazaModel.DatasetModel;
using Fenvaza.Bruker.FenvazaModel.HealthCheckModel;
using Fenvaza.Bruker.Services.AcquisitionService;
using Fenvaza.Bruker.Services.ClassificationService.Types;
using Fenvaza.Bruker.Services.ConfigurationService;
using Fenvaza.Bruker.Services.ConnectionService;
using Fenvaza.Bruker.Services.DatabaseService;
using Fenvaza.Bruker.Services.DatasetService;
using Fenvaza.Bruker.Services.ImageCreationService;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.PerformanceLoggingService;
using Fenvaza.Bruker.Services.ReliableBrukerService;
using Fenvaza.Bruker.Services.ScanMapService;
using Fenvaza.Bruker.Services.SettingsService;
using Fenvaza.Interface;
using Fenvaza.Interface.About;
using Fenvaza.Interface.ApplicationLogger;
using Fenvaza.Interface.Dataset;
using Fenvaza.Interface.HealthCheck;
using System;
using System.Threading.Tasks;
using Fei.Applications.NanoMineral.Database;
using Fei.Applications.NanoMineral.Database.Fluent;
using Fei.Applications.NanoMineral.Database.Fluent3.Provider;
using Fei.Applications.NanoMineral.Database.MigratorService;
using Fei.Applications.NanoMineral.Database.MigratorService.Interfaces;
using Fei.Applications.NanoMineral.Database.MineralReferenceData;
using Nano.Utils.Common.Databases;
using Fenvaza.Bruker.Common;
using NanoMineralModel.LogicMigrations;
using NanoMineralModel.MineralDatabase;
using Fenvaza.Bruker.Services;

namespace Fenvaza.Bruker.FenvazaModel
{
    // Cannot be internal because this class is returned by external methods.
    // ReSharper disable once ClassNeverInstantiated.Global
    public class Fenvaza : IFenvaza
    {
        #region Cached Services
        /// <summary>
        /// Looked up from the registry on every access rather than held in a field, so they resolve
        /// whatever is registered when they are called.
        /// </summary>
        private IDatasetService DatasetService => FenvazaServices.Get<IDatasetService>();
        private IConnectionService ConnectionService => FenvazaServices.Get<IConnectionService>();
        #endregion

        /// <summary>
        /// Order matters: each factory that calls FenvazaServices.Get for another service is
        /// registered after that service, and logging comes first so it is registered before the
        /// Log calls that follow.
        /// </summary>
        private void RegisterServices(IApplicationLogger applicationLogger)
        {
            FenvazaServices.Register<ILoggingService>(() => new LoggingService(applicationLogger));
            FenvazaServices.Register<IPerformanceLoggingService>(() => new PerformanceLoggingService());
            RegisterNanoMinServices();
            Log.Info("Registering remaining Bruker services...");
            FenvazaServices.Register<IConfigurationService>(() => new ConfigurationService());
            FenvazaServices.Register<ISettingsService>(() => new SettingsService());
            FenvazaServices.Register<IDatasetService>(() => new DatasetService());
            FenvazaServices.Register<IConnectionService>(() => new ConnectionService(new BrukerServiceConnectionFactory()));
            FenvazaServices.Register<IReliableBrukerService>(() => new ReliableBrukerService());
            // Resolves the configuration service inside the factory, which is why configuration is
            // registered a few lines earlier.
            FenvazaServices.Register<IScanMapsService>(() => new ScanMapService(FenvazaServices.Get<IConfigurationService>()));
            FenvazaServices.Register<IElementClassifierFactory>(() => new ElementClassifierFactory());
            FenvazaServices.Register<IAcquisitionService>(() => new AcquisitionService());
            FenvazaServices.Register<IImageCreationService>(() => new ImageCreationService(false));
            FenvazaServices.Register<IDatabaseService>(() => new DatabaseService());
            Log.Info("Registered remaining Bruker services");
        }

        /// <summary>
        /// Registers mineral lookup, database migration and mineral-reference factories, then
        /// initializes them at once so a failure to instantiate surfaces here, before any Bruker
        /// service is registered.
        /// </summary>
        private void RegisterNanoMinServices()
        {
            Log.Info("Registering NanoMin services...");
            FenvazaServices.Register<INearbyMineralFinderService>(() => new NearbyMineralFinderServiceAsNullOnly());
            FenvazaServices.Register<IMineralService>(() => new MineralService(FenvazaServices.Get<INearbyMineralFinderService>()));

            FenvazaServices.Register<IMigratedDatabaseCache>(() => new MigratedDatabaseCacheManager());
            // Resolved immediately rather than inside a factory because the migrator service is
            // built eagerly on the next lines and must share this cache instance.
            var migratedDatabaseCache = FenvazaServices.Get<IMigratedDatabaseCache>();

            // Both database provider generations are added to one migrator, the Fluent provider
            // before the Fluent3 one.
            var migratorService = new MigratorService(migratedDatabaseCache);
            var migratorProviderV1 = new Fei.Applications.NanoMineral.Database.Fluent.Provider.MigratorProvider();
            var migratorProviderV2 = new Fei.Applications.NanoMineral.Database.Fluent3.Provider.MigratorProvider();
            migratorService.AddProvider(migratorProviderV1);
            migratorService.AddProvider(migratorProviderV2);

            // The lambda returns the object built above, so every resolution yields that same
            // migrator.
            FenvazaServices.Register<IMigratorService>(() => migratorService);
            FenvazaServices.Register<ILogicMigration>(() => new MineralLiveTimeLogicMigration(FenvazaServices.Get<IMineralService>()));
            // Depends on the logic migration and the migrator, both registered just above.
            FenvazaServices.Register<IXRayDbContextFactoryFactory>(() => new XRayDbContextFactoryFactory(FenvazaServices.Get<ILogicMigration>(), FenvazaServices.Get<IMigratorService>()));

            FenvazaServices.Register<IMeasuredPointCreator>(()=> new MeasuredPointCreator());
            FenvazaServices.Register<IMineralReferenceDbContextFactory>(() => new MineralReferenceDbContextFactory(FenvazaServices.Get<IMigratorService>(), FenvazaServices.Get<ILogicMigration>()));
            // Creates fresh ElementSpectraService and MineralCalculationService objects inside the
            // factory instead of taking them from the registry.
            FenvazaServices.Register<IMineralReferenceDataLoaderFactory>(() => new MineralReferenceDataLoaderFactory(FenvazaServices.Get<IMineralReferenceDbContextFactory>(), new ElementSpectraService(), new MineralCalculationService(), FenvazaServices.Get<INearbyMineralFinderService>()));
            FenvazaServices.Register<ILongCountMineralJudgeFactory>(() => new LongCountMineralJudgeFactory (FenvazaServices.Get<IMineralReferenceDataLoaderFactory>()));
            FenvazaServices.Register<IMeasuredSpectrumFactoryBuilder>(() => new MeasuredSpectrumFactoryBuilder());

            Log.Info("Registered NanoMin services");
            Log.Info("Initializing NanoMin services (To verify they are able to instantiate)...");
            // Runs while only logging and NanoMin services have been registered; the constructor
            // calls it again once the Bruker services are added.
            FenvazaServices.Current.InitializeServices();
            Log.Info("Initialized NanoMin services");
        }

        /// <summary>
        /// Creates the objects behind the HealthCheck and About properties; their setters are
        /// private, so within this class only this method assigns them.
        /// </summary>
        private void Initialize()
        {
            HealthCheck = new HealthCheckModel.HealthCheck();
            About = new About();
        }

        public Fenvaza(IApplicationLogger applicationLogger)
        {
            // Registration must come before Initialize, since HealthCheck fetches the connection
            // service from the registry and subscribes to it as it is built.
            RegisterServices(applicationLogger);
            Initialize();

            // The Performance scope wraps only the initialization step, timing it apart from
            // registration.
            using (Log.Performance("Initializing Bruker services"))
            {
                Log.Info("Initializing Bruker services...");
                FenvazaServices.Current.InitializeServices();
                Log.Info("Initialized Bruker services");
            }

            // The task is not kept, so the constructor returns without waiting for the connection
            // test; HealthCheck raises its change events once the connection service's connected
            // state changes.
            Task.Factory.StartNew(() =>
            {
                ConnectionService.TestConnection();
            });
        }

        public void Dispose()
        {
            // Teardown goes through the shared registry, not through fields of this instance.
            FenvazaServices.Dispose();
        }

        #region Supported Capabilities
        public bool IsQueuingSupported => true;
        public bool HasDatasetParameters => true;

        public IDataset CreateDataset(string workspace)
        {
            return DatasetService.CreateNewDataset(workspace);
        }

        /// <summary>
        /// Clones the dataset identified by templateDatasetId into the given workspace.
        /// </summary>
        public IDataset CreateDataset(Guid templateDatasetId, string workspace)
        {
            return DatasetService.CloneDataset(templateDatasetId, workspace);
        }

        public bool IsDatasetCloningSupported => true;

        public IDataset GetDataset(Guid datasetId, string workspace)
        {
            return DatasetService.GetExistingDataset(datasetId, workspace);
        }

        #endregion

        public IHealthCheck HealthCheck { get; private set; }
        public IAbout About { get; private set; }
    }
}
