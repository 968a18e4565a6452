// Stand-in for the NanoMineral MRE (mineral reference) database: recipes, minerals and SEM/detector/kV configurations
// read from the data file MreData.json beside the assembly; element reference spectra synthesised from line energies.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using Fei.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Fei.Applications.NanoMineral.BasicTypes.Models.Colour;
using Fei.Applications.NanoMineral.Database.MigratorService.Interfaces;
using Nano.Utils.Common.QSUtils;
using NanoMineralModel.LogicMigrations;
using Newtonsoft.Json;

namespace Fei.Applications.NanoMineral.BasicTypes.Models
{
    /// <summary>A recipe's rule for one mineral; the photon target overrides the recipe's when set.</summary>
    public class RuleSet
    {
        public RuleSet(MineralDatabaseEntry mineral, int? longAcquisitionMinimumPhotons)
        {
            Mineral = mineral;
            LongAcquisitionMinimumPhotons = longAcquisitionMinimumPhotons;
        }

        public MineralDatabaseEntry Mineral { get; }
        public int? LongAcquisitionMinimumPhotons { get; }
    }

    public class ElementPalette
    {
        public ElementPalette(List<ElementColour> elementColours)
        {
            ElementColours = elementColours;
        }

        public List<ElementColour> ElementColours { get; }
    }

    public class Recipe
    {
        public Recipe(Guid id, string name, ElementPalette elementPalette, float? longAcquisitionSpectralMatchThreshold,
            int longAcquisitionMinimumPhotons, List<RuleSet> ruleSets)
        {
            Id = id;
            Name = name;
            ElementPalette = elementPalette;
            LongAcquisitionSpectralMatchThreshold = longAcquisitionSpectralMatchThreshold;
            LongAcquisitionMinimumPhotons = longAcquisitionMinimumPhotons;
            RuleSets = ruleSets;
        }

        public Guid Id { get; }
        public string Name { get; }
        public ElementPalette ElementPalette { get; }
        public float? LongAcquisitionSpectralMatchThreshold { get; }
        public int LongAcquisitionMinimumPhotons { get; }
        public List<RuleSet> RuleSets { get; }
    }
}

namespace Fei.Applications.NanoMineral.Database
{
    public enum DbConnectMode
    {
        ReadOnly,
        ReadWrite
    }

    /// <summary>The reference spectrum of one element (atomic number) for one SEM/detector/kV configuration.</summary>
    public class ElementReferenceSpectrum
    {
        private readonly Lazy<ISpectrumForClassification<long>> spectrum;

        public ElementReferenceSpectrum(SystemConfiguration systemConfig, uint atomicNumber, Func<ISpectrumForClassification<long>> createSpectrum)
        {
            SystemConfig = systemConfig;
            AtomicNumber = atomicNumber;
            spectrum = new Lazy<ISpectrumForClassification<long>>(createSpectrum);
        }

        public SystemConfiguration SystemConfig { get; }
        public uint AtomicNumber { get; }
        public ISpectrumForClassification<long> SpectrumForClassification => spectrum.Value;
    }

    public interface IMreDbContext : IDisposable
    {
        DbConnectMode Mode { get; }
        IReadOnlyList<Recipe> RecipesList { get; }
        IEnumerable<ElementReferenceSpectrum> ElementReferenceSpectra { get; }
    }

    public interface IMineralReferenceDbContextFactory
    {
        /// <summary>Reads the MRE data file (again).</summary>
        void MigrateToLatest();
        IMreDbContext Connect(DbConnectMode mode = DbConnectMode.ReadOnly);
    }

    public class MineralReferenceDbContextFactory : IMineralReferenceDbContextFactory
    {
        public const string DataFileName = "MreData.json";
        private readonly object sync = new object();
        private MreData data;

        /// <param name="dataFile">The MRE data file; by default MreData.json beside this assembly.</param>
        public MineralReferenceDbContextFactory(IMigratorService migratorService, ILogicMigration logicMigration, string dataFile = null)
        {
            MigratorService = migratorService;
            LogicMigration = logicMigration;
            DataFile = dataFile ?? Path.Combine(Path.GetDirectoryName(typeof(MineralReferenceDbContextFactory).Assembly.Location), DataFileName);
        }

        public IMigratorService MigratorService { get; }
        public ILogicMigration LogicMigration { get; }
        public string DataFile { get; }

        public void MigrateToLatest()
        {
            var loaded = MreData.Load(DataFile);
            lock (sync)
            {
                data = loaded;
            }
        }

        public IMreDbContext Connect(DbConnectMode mode = DbConnectMode.ReadOnly)
        {
            lock (sync)
            {
                if (data == null)
                {
                    data = MreData.Load(DataFile);
                }

                return new MreDbContext(data, mode);
            }
        }

        private sealed class MreDbContext : IMreDbContext
        {
            private readonly MreData data;
            private bool disposed;

            public MreDbContext(MreData data, DbConnectMode mode)
            {
                this.data = data;
                Mode = mode;
            }

            public DbConnectMode Mode { get; }
            public IReadOnlyList<Recipe> RecipesList => Open().Recipes;
            public IEnumerable<ElementReferenceSpectrum> ElementReferenceSpectra => Open().ElementReferences;

            public void Dispose()
            {
                disposed = true;
            }

            private MreData Open()
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(nameof(IMreDbContext));
                }

                return data;
            }
        }
    }

    /// <summary>The MRE data file read into records; the element references of each configuration are made on first use.</summary>
    internal sealed class MreData
    {
        public IReadOnlyList<Recipe> Recipes { get; private set; }
        public IReadOnlyList<ElementReferenceSpectrum> ElementReferences { get; private set; }

        public static MreData Load(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The MRE data file is missing", path);
            }

            var file = JsonConvert.DeserializeObject<FileContent>(File.ReadAllText(path));
            var minerals = file.Minerals.Select(m => new MineralDatabaseEntry(new MineralId(NameGuid("mineral", m.Name)), m.Name,
                m.ElementWeightFractions.ToDictionary(e => Element(e.Key).AtomicNumber, e => e.Value), m.LongAcquisition)).ToList();
            var recipes = file.Recipes.Select(r => new Recipe(NameGuid("recipe", r.Name), r.Name,
                new ElementPalette(r.ElementColours.Select(c => new ElementColour(Element(c.Key).AtomicNumber, Colour(c.Value))).ToList()),
                r.LongAcquisitionSpectralMatchThreshold, r.LongAcquisitionMinimumPhotons,
                r.RuleSets.Select(rs => new RuleSet(minerals.FirstOrDefault(m => m.Name == rs.Mineral)
                    ?? throw new InvalidDataException($"Recipe {r.Name} names the unknown mineral {rs.Mineral}"), rs.LongAcquisitionMinimumPhotons)).ToList()))
                .ToList();
            var configurations = file.Systems.SelectMany(s => s.Kv.Select(kv => new SystemConfiguration(s.Sem, s.Detector, kv))).ToList();
            var spec = file.ElementReferences;
            var references = configurations.SelectMany(c => QSPeriodicTable.Elements
                    .Where(e => e.MainLineEnergyKeV >= spec.MinimumLineEnergyKeV && e.MainLineEnergyKeV < c.BeamVoltageKeV
                        && spec.ZeroPeakChannel + e.MainLineEnergyKeV / spec.ChannelEnergyKeV < spec.Channels)
                    .Select(e => new ElementReferenceSpectrum(c, (uint)e.AtomicNumber, () => spec.Synthesise(c, e.MainLineEnergyKeV))))
                .ToList();
            return new MreData { Recipes = recipes, ElementReferences = references };
        }

        /// <summary>A stable id from a kind and a name (the first 16 bytes of their MD5).</summary>
        internal static Guid NameGuid(string kind, string name)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(kind + ":" + name)));
            }
        }

        private static QSElement Element(string symbol)
        {
            return QSPeriodicTable.GetElement(symbol) ?? throw new InvalidDataException($"Unknown element {symbol} in the MRE data");
        }

        private static Color Colour(string html)
        {
            var rgb = int.Parse(html.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return Color.FromArgb(255, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        }

        private sealed class FileContent
        {
            public List<RecipeContent> Recipes { get; set; }
            public List<MineralContent> Minerals { get; set; }
            public List<SystemContent> Systems { get; set; }
            public ReferenceSpectrumContent ElementReferences { get; set; }
        }

        private sealed class RecipeContent
        {
            public string Name { get; set; }
            public float? LongAcquisitionSpectralMatchThreshold { get; set; }
            public int LongAcquisitionMinimumPhotons { get; set; }
            public Dictionary<string, string> ElementColours { get; set; }
            public List<RuleSetContent> RuleSets { get; set; }
        }

        private sealed class RuleSetContent
        {
            public string Mineral { get; set; }
            public int? LongAcquisitionMinimumPhotons { get; set; }
        }

        private sealed class MineralContent
        {
            public string Name { get; set; }
            public bool LongAcquisition { get; set; }
            public Dictionary<string, double> ElementWeightFractions { get; set; }
        }

        private sealed class SystemContent
        {
            public string Sem { get; set; }
            public string Detector { get; set; }
            public List<double> Kv { get; set; }
        }

        private sealed class ReferenceSpectrumContent
        {
            public int Channels { get; set; }
            public double ChannelEnergyKeV { get; set; }
            public int ZeroPeakChannel { get; set; }
            public double MnFwhmKeV { get; set; }
            public double PeakCounts { get; set; }
            public double LiveTimeSeconds { get; set; }
            public double MinimumLineEnergyKeV { get; set; }

            /// <summary>The element's main line as a Gaussian of the detector's resolution at its energy, PeakCounts in all.</summary>
            public ISpectrumForClassification<long> Synthesise(SystemConfiguration configuration, double lineEnergyKeV)
            {
                var sigma = DetectorResolution.FwhmKeV(MnFwhmKeV, lineEnergyKeV) / (2 * Math.Sqrt(2 * Math.Log(2)));
                var counts = new long[Channels];
                for (var channel = 0; channel < Channels; channel++)
                {
                    var offset = (channel - ZeroPeakChannel) * ChannelEnergyKeV - lineEnergyKeV;
                    counts[channel] = (long)Math.Round(PeakCounts * ChannelEnergyKeV / (sigma * Math.Sqrt(2 * Math.PI))
                        * Math.Exp(-offset * offset / (2 * sigma * sigma)));
                }

                return new MeasuredSpectrum(configuration, ChannelEnergyKeV, ZeroPeakChannel, LiveTimeSeconds, LiveTimeSeconds, 0, counts, MnFwhmKeV);
            }
        }
    }
}
