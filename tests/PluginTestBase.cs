using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BrukerDevice;
using Fenvaza.Bruker.FenvazaModel.DatasetModel;
using Fenvaza.Bruker.FenvazaModel.DatasetModel.ResultsModel;
using Fenvaza.Bruker.Services;
using Fenvaza.Bruker.Services.ServiceContainer;
using Fenvaza.Interface.ApplicationLogger;
using Fenvaza.Interface.HealthCheck;
using Mono.Data.Sqlite;
using NUnit.Framework;

namespace Fenvaza.Bruker.Tests
{
    /// <summary>
    /// Runs the plug-in as its host does: a service container of its own, the Bruker device stand-in on localhost
    /// with a sample composition, and a workspace per test.
    /// </summary>
    public abstract class PluginTestBase
    {
        /// <summary>
        /// Set by LoadPlugin. Teardown disposes it unless a test has already disposed it and set it
        /// to null.
        /// </summary>
        protected FenvazaModel.Fenvaza Plugin;
        protected string Workspace;
        /// <summary>
        /// TestLogger writes here from background threads, so every read and write locks the list.
        /// NUnit keeps one fixture instance, so entries from earlier tests stay in it.
        /// </summary>
        protected readonly List<string> Log = new List<string>();
        private BrukerDeviceHost device;

        [SetUp]
        public void CreateWorkspace()
        {
            // A fresh folder per test keeps each test's measurement database and X-ray files
            // apart.
            Workspace = Path.Combine(Path.GetTempPath(), "fenvaza-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Workspace);
        }

        [TearDown]
        public void DisposePlugin()
        {
            Plugin?.Dispose();
            device?.Dispose();
            // Clearing both fields means a test that does not load the plug-in never disposes a
            // previous test's objects.
            Plugin = null;
            device = null;
            if (Directory.Exists(Workspace)) Directory.Delete(Workspace, true);
        }

        /// <summary>Loads the plug-in; with a sample, the Bruker device answers and the plug-in becomes healthy.</summary>
        protected void LoadPlugin(string sample = "Si=0.47,O=0.53")
        {
            // The first commit's unit tests point the services at their stubs; the host uses the plug-in's own container.
            var container = typeof(FenvazaServices).GetField("serviceContainer", BindingFlags.NonPublic | BindingFlags.Static);
            // Reads the private static field on every lookup. If "serviceContainer" is renamed,
            // GetField returns null and every service lookup throws.
            FenvazaServices.SetLocationProvider(() => (IServiceLocator)container.GetValue(null));
            // Under Mono each open duplex channel keeps a thread-pool thread receiving, and the sessions of earlier
            // tests stay open: without spare threads the load's connection tasks wait for the pool to grow.
            ThreadPool.SetMinThreads(100, 100);
            // Without a sample no device runs, and the load is expected to leave the plug-in
            // unhealthy.
            device = sample == null ? null : BrukerDeviceHost.Start(sample);
            int logged;
            // Counting before the load skips "finished" lines from earlier tests in the same
            // fixture.
            lock (Log) logged = Log.Count;
            Plugin = new FenvazaModel.Fenvaza(new TestLogger(Log));
            // The load's connection test runs in the background: let it end, as it restarts the reconnection timer.
            WaitFor(() =>
            {
                lock (Log) return Log.Skip(logged).Any(l => l.Contains("Testing connection to Bruker finished"));
            });
            Assert.AreEqual(sample == null ? HealthStatus.Unhealthy : HealthStatus.Healthy, Plugin.HealthCheck.Status);
        }

        protected static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            // Polls every 50 ms. The final assertion checks the condition again, so a condition
            // met right at the deadline still passes.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end) Thread.Sleep(50);
            Assert.IsTrue(condition(), "condition not met within " + seconds + " s");
        }

        /// <summary>A connected dataset on a Quanta FEG at 15 kV: 1 px per micron on a 128 px tile, 8 micron X-ray spacing.</summary>
        protected Dataset CreateDataset(string mode = "Grid", params string[] elements)
        {
            var dataset = (Dataset)Plugin.CreateDataset(Workspace);
            var parameters = dataset.Parameters;
            parameters.SystemType.Value = "Quanta FEG";
            parameters.BseHighVoltage.Value = 15000;
            parameters.Elements.SetElements(elements.Length > 0 ? elements.ToList() : new List<string> { "Si", "O", "Ca" });
            parameters.AcquisitionMode.Value = mode;
            // At 128e-6 m over 128 px, one pixel is one micron, so an 8 micron spacing puts X-ray
            // points 8 px apart.
            parameters.XRaySpacing.Value = 8e-6;
            parameters.TileImageHfw.Value = 128e-6;
            parameters.ExternalDatasetId.Value = Guid.NewGuid();
            // This connects to the device, so datasets made without one cannot acquire.
            dataset.StartBatchAcquisition();
            return dataset;
        }

        /// <summary>Writes a 128 px BSE tile: dark background (gray 15) with the given bright rectangles (gray 200).</summary>
        protected string WriteTile(params Rectangle[] grains)
        {
            var path = Path.Combine(Path.GetTempPath(), "fenvaza-tile-" + Guid.NewGuid().ToString("N") + ".tif");
            using (var bitmap = new Bitmap(128, 128, PixelFormat.Format24bppRgb))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // Gray 15 against gray 200 gives the grains a clear contrast with the background.
                graphics.Clear(Color.FromArgb(15, 15, 15));
                foreach (var grain in grains) graphics.FillRectangle(new SolidBrush(Color.FromArgb(200, 200, 200)), grain);
                bitmap.Save(path, ImageFormat.Tiff);
            }
            return path;
        }

        /// <summary>
        /// Y is always 0; only X moves a tile along a row.
        /// </summary>
        protected static AcquisitionParameters Tile(string image, int x = 0) =>
            new AcquisitionParameters { X = x, Y = 0, InputImageFiles = new List<string> { image } };

        /// <summary>Rows of a query on the workspace's measurement database.</summary>
        protected List<object[]> Query(string sql)
        {
            var rows = new List<object[]>();
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(Workspace, "MeasurementDatabase.sqlite")))
            {
                connection.Open();
                using (var command = new SqliteCommand(sql, connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        // Values keep their SQLite types, so integers come back as long.
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        private class TestLogger : IApplicationLogger
        {
            private readonly List<string> log;

            public TestLogger(List<string> log)
            {
                this.log = log;
            }

            public void LogInfo(string message, string originator) => Add("info", message);
            public void LogWarn(string message, Exception exception, string originator) => Add("warn", message);
            /// <summary>
            /// Only errors carry the exception text, so tests can search the log for it.
            /// </summary>
            public void LogError(string message, Exception exception, string originator) => Add("error", message + " " + exception);
            public void LogPerformance(string message, TimeSpan elapsed, string originator) => Add("perf", message);

            private void Add(string level, string message)
            {
                lock (log) log.Add(level + ": " + message);
            }
        }
    }
}
