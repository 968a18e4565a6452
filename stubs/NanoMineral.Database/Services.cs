// Stand-in for the NanoMineral migration, cache, mineral and finder services the plug-in registers at load:
// plain classes holding what they are given.
using System;
using System.Collections.Generic;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.Database.MigratorService.Interfaces;

namespace Fei.Applications.NanoMineral.Database.MigratorService.Interfaces
{
    public interface IMigratorProvider
    {
        string Name { get; }
        int SchemaVersion { get; }
    }

    public interface IMigratedDatabaseCache
    {
        bool IsMigrated(string databasePath);
        void SetMigrated(string databasePath);
    }

    public interface IMigratorService
    {
        IMigratedDatabaseCache MigratedDatabaseCache { get; }
        IReadOnlyList<IMigratorProvider> Providers { get; }
        void AddProvider(IMigratorProvider provider);
    }
}

namespace Fei.Applications.NanoMineral.Database.MigratorService
{
    public class MigratorService : IMigratorService
    {
        private readonly List<IMigratorProvider> providers = new List<IMigratorProvider>();

        public MigratorService(IMigratedDatabaseCache migratedDatabaseCache)
        {
            MigratedDatabaseCache = migratedDatabaseCache;
        }

        public IMigratedDatabaseCache MigratedDatabaseCache { get; }
        public IReadOnlyList<IMigratorProvider> Providers => providers;

        public void AddProvider(IMigratorProvider provider)
        {
            providers.Add(provider ?? throw new ArgumentNullException(nameof(provider)));
        }
    }

    /// <summary>The database files already migrated in this process.</summary>
    public class MigratedDatabaseCacheManager : IMigratedDatabaseCache
    {
        private readonly HashSet<string> migrated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool IsMigrated(string databasePath)
        {
            lock (migrated)
            {
                return migrated.Contains(databasePath);
            }
        }

        public void SetMigrated(string databasePath)
        {
            lock (migrated)
            {
                migrated.Add(databasePath);
            }
        }
    }
}

namespace Fei.Applications.NanoMineral.Database.Fluent.Provider
{
    /// <summary>The first-generation schema provider.</summary>
    public class MigratorProvider : IMigratorProvider
    {
        public string Name => "Fluent";
        public int SchemaVersion => 1;
    }
}

namespace Fei.Applications.NanoMineral.Database.Fluent3.Provider
{
    /// <summary>The current schema provider.</summary>
    public class MigratorProvider : IMigratorProvider
    {
        public string Name => "Fluent3";
        public int SchemaVersion => 3;
    }
}

namespace NanoMineralModel.MineralDatabase
{
    public interface INearbyMineralFinderService
    {
        /// <summary>A mineral near the given element fractions; null when none is known.</summary>
        MineralId? FindNearbyMineral(IReadOnlyDictionary<int, double> elementFractions);
    }

    /// <summary>A finder that knows no nearby minerals.</summary>
    public class NearbyMineralFinderServiceAsNullOnly : INearbyMineralFinderService
    {
        public MineralId? FindNearbyMineral(IReadOnlyDictionary<int, double> elementFractions) => null;
    }

    public interface IMineralService
    {
        INearbyMineralFinderService NearbyMineralFinder { get; }
    }

    public class MineralService : IMineralService
    {
        public MineralService(INearbyMineralFinderService nearbyMineralFinder)
        {
            NearbyMineralFinder = nearbyMineralFinder;
        }

        public INearbyMineralFinderService NearbyMineralFinder { get; }
    }
}

namespace NanoMineralModel.LogicMigrations
{
    public interface ILogicMigration
    {
        string Name { get; }
    }

    public class MineralLiveTimeLogicMigration : ILogicMigration
    {
        public MineralLiveTimeLogicMigration(NanoMineralModel.MineralDatabase.IMineralService mineralService)
        {
            MineralService = mineralService;
        }

        public string Name => "MineralLiveTime";
        public NanoMineralModel.MineralDatabase.IMineralService MineralService { get; }
    }
}
