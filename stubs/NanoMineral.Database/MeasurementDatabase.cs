// Stand-in for the NanoMineral measurement database: a SQLite file in the workspace (Mono.Data.Sqlite) with the tile
// sets, their id lookups, acquisition performance, segmentation settings, measured points and quantified elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using Fei.Applications.NanoMineral.BasicTypes.Models.AcquisitionPerformance;
using Fei.Applications.NanoMineral.Database.Fluent;
using Fei.Applications.NanoMineral.Database.MigratorService.Interfaces;
using Mono.Data.Sqlite;
using Nano.BasicTypes.Models.SegmentationSettings;
using Nano.Utils.Common;
using Nano.Utils.Common.Databases;
using Nano.Utils.Common.QSUtils;
using NanoMineralModel.LogicMigrations;

namespace Fei.Applications.NanoMineral.Database
{
    /// <summary>A table of the database as a set: enumerating gives a snapshot (like a query), Add/Remove are written by SaveChanges.</summary>
    public interface IDbSet<T> : IEnumerable<T>
    {
        void Add(T entity);
        void Remove(T entity);
    }

    public interface IBatchAcquisitionWriter : IDisposable
    {
        /// <summary>Writes the points and their quantifications in the tile's transaction (begun by the first write).</summary>
        void EnqueueData(ICollection<MeasuredPoint> measuredPoints, IEnumerable<QuantifiedElement> quantifications);
        /// <summary>Undoes every write of the tile's transaction.</summary>
        void Rollback();
    }

    public interface IXRayDbContext : IDisposable
    {
        IDbSet<TileSet> TileSets { get; }
        IDbSet<TileSetIdLookup> TileSetIdLookup { get; }
        IDbSet<AcquisitionPerformance> AcquisitionPerformanceMetrics { get; }
        IDbSet<SegmentationSettings> AcquisitionSegmentationSettings { get; }
        DbConnection DbConnection { get; }
        IBatchAcquisitionWriter BatchAcquisitionWriter { get; }
        void SaveChanges();
    }

    public interface IXRayDbContextFactory
    {
        string DatabasePath { get; }
        void MigrateToLatest();
        IXRayDbContext Connect();
    }

    public interface IXRayDbContextFactoryFactory
    {
        IXRayDbContextFactory CreateFactoryForEmptyMeasurementDb(string workspace);
    }

    public class XRayDbContextFactoryFactory : IXRayDbContextFactoryFactory
    {
        public XRayDbContextFactoryFactory(ILogicMigration logicMigration, IMigratorService migratorService)
        {
            LogicMigration = logicMigration;
            MigratorService = migratorService;
        }

        public ILogicMigration LogicMigration { get; }
        public IMigratorService MigratorService { get; }

        /// <summary>A factory for the workspace's measurement database; the file is made (empty) when missing.</summary>
        public IXRayDbContextFactory CreateFactoryForEmptyMeasurementDb(string workspace)
        {
            Directory.CreateDirectory(workspace);
            return new XRayDbContextFactory(Path.Combine(workspace, XRayDbContextFactory.DatabaseFileName));
        }
    }

    public class XRayDbContextFactory : IXRayDbContextFactory
    {
        public const string DatabaseFileName = "MeasurementDatabase.sqlite";

        private static readonly string[] Schema =
        {
            "CREATE TABLE IF NOT EXISTS TileSets (Id TEXT PRIMARY KEY, SemModel TEXT, XRayDetectorModel TEXT, BeamVoltageKeV REAL, " +
            "BsePixelSize REAL, CurrentMnFwhmKv REAL, EdsPixelSize REAL, BseGrayscaleThreshold REAL, BseDwellTimeMicroseconds REAL, " +
            "EdsDwellTimeMilliseconds REAL, StageX REAL, StageY REAL, StageZ REAL, StageRotation REAL, StageTilt REAL, " +
            "MeasurementMode TEXT, MeasurementStartTime TEXT, ElapsedAcquisitionTime REAL, PixelsXrayed INTEGER)",
            "CREATE TABLE IF NOT EXISTS TileSetIdLookups (ExternalId TEXT PRIMARY KEY, TileSetId TEXT)",
            "CREATE TABLE IF NOT EXISTS AcquisitionPerformances (Id INTEGER PRIMARY KEY AUTOINCREMENT, TileSetId TEXT, TileX INTEGER, " +
            "TileY INTEGER, ParticleSplitTime REAL, GrainProcessTime REAL, BaseCountProcessingSeconds REAL, LongCountProcessingSeconds REAL, " +
            "BaseCountXrays INTEGER, LongCountXrays INTEGER, StartTime TEXT, EndTime TEXT)",
            "CREATE TABLE IF NOT EXISTS SegmentationSettings (Id INTEGER PRIMARY KEY AUTOINCREMENT, TileSetId TEXT, " +
            "ParticleSplitterAlgorithm TEXT, GrainSegmentationAlgorithm TEXT, SampleSegmentationSettings TEXT)",
            "CREATE TABLE IF NOT EXISTS MeasuredPoints (Id INTEGER PRIMARY KEY AUTOINCREMENT, TileSetId TEXT, TileX INTEGER, TileY INTEGER, " +
            "PositionX INTEGER, PositionY INTEGER, RegionX INTEGER, RegionY INTEGER, RegionWidth INTEGER, RegionHeight INTEGER, " +
            "ParticleId INTEGER, SpectrumId INTEGER, LiveTime REAL, RealTime REAL, IsLongAcquisition INTEGER)",
            "CREATE TABLE IF NOT EXISTS QuantifiedElements (Id INTEGER PRIMARY KEY AUTOINCREMENT, " +
            "MeasuredPointId INTEGER REFERENCES MeasuredPoints(Id) ON DELETE CASCADE, AtomicNumber INTEGER, Element TEXT, Concentration REAL)",
            "CREATE INDEX IF NOT EXISTS QuantifiedElementsByPoint ON QuantifiedElements (MeasuredPointId)"
        };

        public XRayDbContextFactory(string databasePath)
        {
            DatabasePath = databasePath;
        }

        public string DatabasePath { get; }

        /// <summary>Creates the file (64k pages) and every table that is missing.</summary>
        public void MigrateToLatest()
        {
            using (var connection = Open(DatabasePath))
            {
                Execute(connection, null, RawSql.PageSize64k);
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var statement in Schema)
                    {
                        Execute(connection, transaction, statement);
                    }

                    transaction.Commit();
                }
            }
        }

        public IXRayDbContext Connect()
        {
            if (!File.Exists(DatabasePath))
            {
                throw new FileNotFoundException("The measurement database does not exist; migrate it first", DatabasePath);
            }

            return new XRayDbContext(Open(DatabasePath));
        }

        /// <summary>Lets go of the pooled connections (and their file handles) of every measurement database.</summary>
        public static void ReleaseXrayDatabaseLocks()
        {
            SqliteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        internal static SqliteConnection Open(string path)
        {
            var connection = new SqliteConnection(SqliteFiles.ConnectionString(path));
            connection.Open();
            return connection;
        }

        internal static int Execute(DbConnection connection, DbTransaction transaction, string sql, params object[] values)
        {
            using (var command = Command(connection, transaction, sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>Runs an INSERT and gives the new row's id.</summary>
        internal static long Insert(DbConnection connection, DbTransaction transaction, string sql, params object[] values)
        {
            Execute(connection, transaction, sql, values);
            using (var command = Command(connection, transaction, "SELECT last_insert_rowid()"))
            {
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        internal static DbCommand Command(DbConnection connection, DbTransaction transaction, string sql, params object[] values)
        {
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            for (var i = 0; i < values.Length; i++)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = values[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }

            return command;
        }
    }
}

namespace Fei.Applications.NanoMineral.Database.Fluent
{
    /// <summary>The measurement database context: one SQLite connection shared by the sets and the batch writer.</summary>
    public sealed class XRayDbContext : IXRayDbContext
    {
        private readonly SqliteConnection connection;
        private readonly List<ITrackedTable> tables = new List<ITrackedTable>();
        private BatchAcquisitionWriter writer;

        internal XRayDbContext(SqliteConnection connection)
        {
            this.connection = connection;
            TileSets = Track(new DbSet<TileSet>(this, "TileSets", TileSetColumns, TileSetRow, ReadTileSet));
            TileSetIdLookup = Track(new DbSet<TileSetIdLookup>(this, "TileSetIdLookups", new[] { "ExternalId", "TileSetId" },
                l => new object[] { Text(l.ExternalId), Text(l.TileSetId) },
                r => new TileSetIdLookup(Guid.Parse(r.GetString(1)), Guid.Parse(r.GetString(2)))));
            AcquisitionPerformanceMetrics = Track(new DbSet<AcquisitionPerformance>(this, "AcquisitionPerformances", PerformanceColumns,
                p => new object[] { Text(p.TileSetId), p.Tile.X, p.Tile.Y, p.ParticleSplitTime, p.GrainProcessTime, p.BaseCountProcessingSeconds,
                    p.LongCountProcessingSeconds, p.BaseCountXrays, p.LongCountXrays, Text(p.StartTime), Text(p.EndTime) },
                r => AcquisitionPerformance.CreateNew(Guid.Parse(r.GetString(1)), new System.Drawing.Point(r.GetInt32(2), r.GetInt32(3)),
                    r.GetDouble(4), r.GetDouble(5), r.GetDouble(6), r.GetDouble(7), r.GetInt32(8), r.GetInt32(9), Time(r.GetString(10)),
                    Time(r.GetString(11)))));
            AcquisitionSegmentationSettings = Track(new DbSet<SegmentationSettings>(this, "SegmentationSettings",
                new[] { "TileSetId", "ParticleSplitterAlgorithm", "GrainSegmentationAlgorithm", "SampleSegmentationSettings" },
                s => new object[] { Text(s.TileSetId), s.ParticleSplitterAlgorithm, s.GrainSegmentationAlgorithm, s.SampleSegmentationSettings },
                r => SegmentationSettings.CreateNew(Guid.Parse(r.GetString(1)), NullableText(r, 2), NullableText(r, 3), NullableText(r, 4))));
        }

        private static readonly string[] TileSetColumns =
        {
            "Id", "SemModel", "XRayDetectorModel", "BeamVoltageKeV", "BsePixelSize", "CurrentMnFwhmKv", "EdsPixelSize", "BseGrayscaleThreshold",
            "BseDwellTimeMicroseconds", "EdsDwellTimeMilliseconds", "StageX", "StageY", "StageZ", "StageRotation", "StageTilt",
            "MeasurementMode", "MeasurementStartTime", "ElapsedAcquisitionTime", "PixelsXrayed"
        };

        private static readonly string[] PerformanceColumns =
        {
            "TileSetId", "TileX", "TileY", "ParticleSplitTime", "GrainProcessTime", "BaseCountProcessingSeconds", "LongCountProcessingSeconds",
            "BaseCountXrays", "LongCountXrays", "StartTime", "EndTime"
        };

        internal object Sync { get; } = new object();
        internal SqliteConnection Connection => connection;
        /// <summary>The tile's transaction of the batch writer, when one is open.</summary>
        internal DbTransaction TileTransaction { get; set; }

        public IDbSet<TileSet> TileSets { get; }
        public IDbSet<TileSetIdLookup> TileSetIdLookup { get; }
        public IDbSet<AcquisitionPerformance> AcquisitionPerformanceMetrics { get; }
        public IDbSet<SegmentationSettings> AcquisitionSegmentationSettings { get; }
        public DbConnection DbConnection => connection;
        public IBatchAcquisitionWriter BatchAcquisitionWriter => writer ?? (writer = new BatchAcquisitionWriter(this));

        /// <summary>The tile set the points of this workspace belong to: the last one written.</summary>
        internal Guid CurrentTileSetId => ((DbSet<TileSet>)TileSets).LastOrDefault()?.Id ?? Guid.Empty;

        /// <summary>Writes added, changed and removed rows; inside the tile's transaction when one is open.</summary>
        public void SaveChanges()
        {
            lock (Sync)
            {
                var transaction = TileTransaction ?? connection.BeginTransaction();
                try
                {
                    foreach (var table in tables)
                    {
                        table.Save(transaction);
                    }

                    if (transaction != TileTransaction)
                    {
                        transaction.Commit();
                    }
                }
                catch
                {
                    if (transaction != TileTransaction)
                    {
                        transaction.Rollback();
                    }

                    ForgetLoadedRows();
                    throw;
                }
                finally
                {
                    if (transaction != TileTransaction)
                    {
                        transaction.Dispose();
                    }
                }
            }
        }

        /// <summary>The sets read the database again on their next use (after a rollback).</summary>
        internal void ForgetLoadedRows()
        {
            tables.ForEach(t => t.Forget());
        }

        /// <summary>Closes the connection; a tile transaction still open is not committed.</summary>
        public void Dispose()
        {
            lock (Sync)
            {
                TileTransaction?.Dispose();
                TileTransaction = null;
                connection.Dispose();
            }
        }

        private DbSet<T> Track<T>(DbSet<T> set) where T : class
        {
            tables.Add(set);
            return set;
        }

        private static object[] TileSetRow(TileSet t)
        {
            return new object[]
            {
                Text(t.Id), t.Configuration?.SEMModel, t.Configuration?.XRayDetectorModel, t.Configuration?.BeamVoltageKeV ?? 0, t.BsePixelSize,
                t.CurrentMnFwhmKv, t.EdsPixelSize, t.BseGrayscaleThreshold, t.BseDwellTimeMicroseconds, t.EdsDwellTimeMilliseconds, t.StageX,
                t.StageY, t.StageZ, t.StageRotation, t.StageTilt, t.MeasurementMode.ToString(),
                t.MeasurementStartTime.HasValue ? Text(t.MeasurementStartTime.Value) : null, t.ElapsedAcquisitionTime, t.PixelsXrayed
            };
        }

        private static TileSet ReadTileSet(DbDataReader r)
        {
            var configuration = new SystemConfiguration(NullableText(r, 2), NullableText(r, 3), r.GetDouble(4));
            var tileSet = new TileSet(Guid.Parse(r.GetString(1)), configuration, r.GetDouble(5), r.GetDouble(6), r.GetDouble(7), r.GetDouble(8),
                r.GetDouble(9), r.GetDouble(10), r.GetDouble(11), r.GetDouble(12), r.GetDouble(13), r.GetDouble(14), r.GetDouble(15));
            tileSet.MeasurementMode = (TileSet.MeasurementModes)Enum.Parse(typeof(TileSet.MeasurementModes), r.GetString(16));
            tileSet.MeasurementStartTime = r.IsDBNull(17) ? (DateTime?)null : Time(r.GetString(17));
            tileSet.ElapsedAcquisitionTime = r.GetDouble(18);
            tileSet.SetPixelsXrayed(r.GetInt64(19));
            return tileSet;
        }

        internal static string Text(Guid id) => id.ToString("D");
        internal static string Text(DateTime time) => time.ToString("o", CultureInfo.InvariantCulture);
        internal static DateTime Time(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        internal static string NullableText(DbDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    }

    internal interface ITrackedTable
    {
        void Save(DbTransaction transaction);
        void Forget();
    }

    /// <summary>A table's rows as entities, loaded on first use and tracked by row id to write what changed.</summary>
    internal sealed class DbSet<T> : IDbSet<T>, ITrackedTable where T : class
    {
        private sealed class Row
        {
            public long RowId;
            public T Entity;
            public object[] Saved;
            public bool Removed;
        }

        private readonly XRayDbContext context;
        private readonly string table;
        private readonly string[] columns;
        private readonly Func<T, object[]> toRow;
        private readonly Func<DbDataReader, T> fromRow;
        private readonly List<T> added = new List<T>();
        private List<Row> rows;

        public DbSet(XRayDbContext context, string table, string[] columns, Func<T, object[]> toRow, Func<DbDataReader, T> fromRow)
        {
            this.context = context;
            this.table = table;
            this.columns = columns;
            this.toRow = toRow;
            this.fromRow = fromRow;
        }

        public void Add(T entity)
        {
            lock (context.Sync)
            {
                if (entity == null)
                {
                    throw new ArgumentNullException(nameof(entity));
                }

                if (!added.Contains(entity) && Rows().All(r => r.Entity != entity || r.Removed))
                {
                    added.Add(entity);
                }
            }
        }

        public void Remove(T entity)
        {
            lock (context.Sync)
            {
                if (!added.Remove(entity))
                {
                    foreach (var row in Rows().Where(r => r.Entity == entity))
                    {
                        row.Removed = true;
                    }
                }
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (context.Sync)
            {
                return Rows().Where(r => !r.Removed).Select(r => r.Entity).Concat(added).ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Save(DbTransaction transaction)
        {
            if (rows == null && added.Count == 0)
            {
                return;
            }

            var connection = context.Connection;
            foreach (var row in Rows().Where(r => r.Removed).ToList())
            {
                XRayDbContextFactory.Execute(connection, transaction, $"DELETE FROM {table} WHERE rowid = @p0", row.RowId);
                rows.Remove(row);
            }

            var assignments = string.Join(", ", columns.Select((c, i) => $"{c} = @p{i + 1}"));
            foreach (var row in rows)
            {
                var values = toRow(row.Entity);
                if (!values.SequenceEqual(row.Saved))
                {
                    XRayDbContextFactory.Execute(connection, transaction, $"UPDATE {table} SET {assignments} WHERE rowid = @p0",
                        new object[] { row.RowId }.Concat(values).ToArray());
                    row.Saved = values;
                }
            }

            var insert = $"INSERT INTO {table} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))})";
            foreach (var entity in added)
            {
                var values = toRow(entity);
                var rowId = XRayDbContextFactory.Insert(connection, transaction, insert, values);
                rows.Add(new Row { RowId = rowId, Entity = entity, Saved = values });
            }

            added.Clear();
        }

        public void Forget()
        {
            rows = null;
            added.Clear();
        }

        private List<Row> Rows()
        {
            if (rows == null)
            {
                var loaded = new List<Row>();
                var sql = $"SELECT rowid, {string.Join(", ", columns)} FROM {table} ORDER BY rowid";
                using (var command = XRayDbContextFactory.Command(context.Connection, context.TileTransaction, sql))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var entity = fromRow(reader);
                        loaded.Add(new Row { RowId = reader.GetInt64(0), Entity = entity, Saved = toRow(entity) });
                    }
                }

                rows = loaded;
            }

            return rows;
        }
    }

    /// <summary>Writes measured points and their quantified elements in the tile's transaction.</summary>
    public sealed class BatchAcquisitionWriter : IBatchAcquisitionWriter
    {
        private const string InsertPoint =
            "INSERT INTO MeasuredPoints (TileSetId, TileX, TileY, PositionX, PositionY, RegionX, RegionY, RegionWidth, RegionHeight, ParticleId, " +
            "SpectrumId, LiveTime, RealTime, IsLongAcquisition) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13)";

        private const string InsertQuantification =
            "INSERT INTO QuantifiedElements (MeasuredPointId, AtomicNumber, Element, Concentration) VALUES (@p0, @p1, @p2, @p3)";

        private readonly XRayDbContext context;
        private readonly HashSet<MeasuredPoint> written = new HashSet<MeasuredPoint>();

        internal BatchAcquisitionWriter(XRayDbContext context)
        {
            this.context = context;
        }

        public void EnqueueData(ICollection<MeasuredPoint> measuredPoints, IEnumerable<QuantifiedElement> quantifications)
        {
            lock (context.Sync)
            {
                if (context.TileTransaction == null)
                {
                    context.TileTransaction = context.Connection.BeginTransaction();
                }

                var tileSetId = context.CurrentTileSetId;
                foreach (var point in measuredPoints ?? new MeasuredPoint[0])
                {
                    Write(point, tileSetId);
                }

                foreach (var quantification in quantifications ?? Enumerable.Empty<QuantifiedElement>())
                {
                    if (quantification.MeasuredPoint == null)
                    {
                        throw new InvalidOperationException("A quantified element must belong to a measured point");
                    }

                    Write(quantification.MeasuredPoint, tileSetId);
                    var symbol = QSPeriodicTable.GetElement(quantification.Element)?.Symbol;
                    quantification.Id = XRayDbContextFactory.Insert(context.Connection, context.TileTransaction, InsertQuantification,
                        quantification.MeasuredPoint.Id, quantification.Element, symbol, quantification.Concentration);
                }
            }
        }

        public void Rollback()
        {
            lock (context.Sync)
            {
                if (context.TileTransaction != null)
                {
                    context.TileTransaction.Rollback();
                    context.TileTransaction.Dispose();
                    context.TileTransaction = null;
                }

                written.Clear();
                context.ForgetLoadedRows();
            }
        }

        /// <summary>Commits what the tile's transaction holds.</summary>
        public void Dispose()
        {
            lock (context.Sync)
            {
                if (context.TileTransaction != null)
                {
                    context.TileTransaction.Commit();
                    context.TileTransaction.Dispose();
                    context.TileTransaction = null;
                }

                written.Clear();
            }
        }

        private void Write(MeasuredPoint point, Guid tileSetId)
        {
            if (!written.Add(point))
            {
                return;
            }

            if (point.TileSetId == Guid.Empty)
            {
                point.TileSetId = tileSetId;
            }

            var region = point.RepresentedRegion;
            point.Id = XRayDbContextFactory.Insert(context.Connection, context.TileTransaction, InsertPoint, XRayDbContext.Text(point.TileSetId),
                point.TilePosition.X, point.TilePosition.Y, point.Position.X, point.Position.Y, region.X, region.Y, region.Width, region.Height,
                point.ParticleId, point.SpectrumId, point.LiveTime, point.RealTime, point.IsLongAcquisition ? 1 : 0);
        }
    }
}
