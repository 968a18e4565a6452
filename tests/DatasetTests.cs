/*
 * Checks dataset parameters through the host-facing IDataSetParameters interface, setting and
 * reading each one by property name through reflection. It covers the settings JSON that
 * parameters are saved to, cloning from a template, reloading in a new plug-in instance, each
 * parameter's bounds and validation hint, and how CanAcquire and its hint follow validity. Fill
 * and AssertValues run over the same Values table and compare as invariant-culture text, so
 * doubles, strings and element lists are checked the same way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Fenvaza.Bruker.FenvazaModel.DatasetModel;
using Fenvaza.Bruker.FenvazaModel.DatasetModel.Parameters;
using Fenvaza.Bruker.FenvazaModel.DatasetModel.ResultsModel;
using Fenvaza.Bruker.Services.ScanMapService;
using Fenvaza.Interface.Dataset.Parameters;
using Newtonsoft.Json.Linq;
using NUnit.Framework;

namespace Fenvaza.Bruker.Tests
{
    // Datasets (issue 7): create, clone, get existing, and the rules of their parameters.
    [TestFixture]
    public class DatasetTests : PluginTestBase
    {
        /// <summary>
        /// These hints are shared by the bounds cases and the CanAcquire cases, so both must match
        /// the plug-in's text exactly, including XyzHint's trailing newline.
        /// </summary>
        private const string DwellHint = "Dwell time must be greater than 1ms", SpacingHint = "X-ray Spacing must be smaller than 1mm",
            SystemHint = "System type must be set!", XyzHint = "'Xyz' is an invalid element. No element has over 2 characters in it's name\n";

        // Not the defaults; DatasetConfig stores them under the same names.
        private static readonly Dictionary<string, object> Values = new Dictionary<string, object>
        {
            ["DwellTime"] = 0.02, ["Elements"] = "Fe,S,Cu", ["AcquisitionMode"] = "Centroid (beta)", ["XRaySpacing"] = 4e-6,
            ["GrainSize"] = 5e-6, ["BseThreshold"] = 0.4, ["TileImageHfw"] = 5e-4, ["ExternalDatasetId"] = "5d0c7a2e-8f31-4b6a-9c1e-2a4f6b8d0e13",
            ["BseHighVoltage"] = 20000.0, ["BseDwellTime"] = 2e-5, ["SystemType"] = "Teneo", ["ProcessingRecipe"] = "Copper ore"
        };

        /// <summary>
        /// The values are checked twice: once through the parameters and once in the JSON file
        /// written next to the plug-in assembly.
        /// </summary>
        [Test]
        public void CreateDataset_ParametersSetAndReadBack_PersistToItsSettingsFile()
        {
            LoadPlugin(null);
            var dataset = Plugin.CreateDataset(Workspace);
            Fill(dataset.Parameters);
            AssertValues(name => Get(dataset.Parameters, name));
            // The file name uses the first eight characters of the Guid's text, which is its first
            // group before the first hyphen.
            var file = Path.Combine(Path.GetDirectoryName(typeof(Dataset).Assembly.Location), "DataSets",
                dataset.Id.ToString().Substring(0, 8) + "-settings.json");
            var json = JObject.Parse(File.ReadAllText(file));
            // Elements are stored as a JSON array, so they are joined with commas to match Values;
            // the other entries are read as single tokens.
            AssertValues(name => json[name] is JArray array ? string.Join(",", array.Select(t => (string)t)) : (string)json[name]);
        }

        [Test]
        public void CreateDataset_FromTemplateId_HasANewIdAndTheTemplatesParameters()
        {
            LoadPlugin(null);
            var template = Plugin.CreateDataset(Workspace);
            Fill(template.Parameters);

            // Creating from a template id copies the parameters under a new id.
            var clone = Plugin.CreateDataset(template.Id, Workspace);

            Assert.AreNotEqual(template.Id, clone.Id);
            AssertValues(name => Get(clone.Parameters, name));
            clone.Parameters.DwellTime.Value = 0.5;
            // Changing the clone must leave the template at its filled 0.02, which shows they
            // share no parameter objects.
            Assert.AreEqual(0.02, template.Parameters.DwellTime.Value, "the clone's parameters are its own");
        }

        [Test]
        public void GetDataset_InANewPluginInstance_ReturnsItsParametersAndResults()
        {
            LoadPlugin(null);
            var dataset = (Dataset)Plugin.CreateDataset(Workspace);
            Fill(dataset.Parameters);
            var channel = new ChannelMetadata { Id = Guid.NewGuid(), Name = "Fe", Color = Color.Red };
            dataset.Results.AddChannels(new List<ChannelMetadata> { channel });
            dataset.Results.AddImageResults(new ImageResult { ChannelId = channel.Id, ImagePath = "Fe.tif",
                AcquisitionParameters = new AcquisitionParameters { X = 2, Y = 3, InputImageFiles = new List<string> { "bse.tif" } } });
            // Disposing and reloading drops all in-memory state, so GetDataset must rebuild the
            // parameters and results from disk.
            Plugin.Dispose();
            Plugin = null;
            LoadPlugin(null);

            var again = Plugin.GetDataset(dataset.Id, Workspace);

            AssertValues(name => Get(again.Parameters, name));
            var channelAgain = again.Results.ChannelMetadaByChannelId.Values.Single();
            // Colors are compared by ARGB value, because Color equality also compares the name,
            // and a color rebuilt from ARGB is not equal to Color.Red.
            Assert.AreEqual(new object[] { channel.Id, "Fe", Color.Red.ToArgb() }, new object[] { channelAgain.Id, channelAgain.Name, channelAgain.Color.ToArgb() });
            var image = again.Results.ImageResultsByChannelId[channel.Id].Single();
            var tile = image.AcquisitionParameters;
            Assert.AreEqual(new object[] { "Fe.tif", 2, 3, "bse.tif" }, new object[] { image.ImagePath, tile.X, tile.Y, tile.InputImageFiles.Single() });
        }

        /// <summary>
        /// The cases come in pairs around each bound. The valid edges are 1 ms, 0.1 um, 3 um, 0 V
        /// and 0 s, so those bounds are inclusive, while an HFW of 0 is rejected. A null hint means
        /// the value is valid; the mode name is matched with case sensitivity, and an empty recipe
        /// is allowed.
        /// </summary>
        [TestCase("DwellTime", 0.0005, DwellHint)]
        [TestCase("DwellTime", 0.001, null)]
        [TestCase("DwellTime", 10.5, "Dwell time must be less than 10s")]
        [TestCase("XRaySpacing", 0.5e-7, "X-ray Spacing must be greater than 0.1um")]
        [TestCase("XRaySpacing", 1e-7, null)]
        [TestCase("XRaySpacing", 0.01, SpacingHint)]
        [TestCase("GrainSize", 2e-6, "Grain Size must be greater than 3um")]
        [TestCase("GrainSize", 3e-6, null)]
        [TestCase("GrainSize", 0.02, "Grain Size must be smaller than 10mm")]
        [TestCase("TileImageHfw", 0.0, "Image HFW must be greater than 0um")]
        [TestCase("TileImageHfw", 1e-6, null)]
        [TestCase("BseHighVoltage", -1.0, "Bse high voltage must be greater than 0V")]
        [TestCase("BseHighVoltage", 0.0, null)]
        [TestCase("BseDwellTime", -1e-6, "Dwell time must be greater than 0s")]
        [TestCase("BseDwellTime", 0.0, null)]
        [TestCase("ExternalDatasetId", "00000000-0000-0000-0000-000000000000", "External guid id cannot be an empty Guid.")]
        [TestCase("SystemType", "", SystemHint)]
        [TestCase("ProcessingRecipe", "", null)]
        [TestCase("Elements", "Si,Xyz", XyzHint)]
        [TestCase("Elements", "Si,", "'' is an invalid element. An element needs a name\n")]
        [TestCase("AcquisitionMode", "Hybrid", "Invalid acquisition mode. Available modes:\n    Grid\n    Centroid (beta)\n")]
        [TestCase("AcquisitionMode", "centroid (beta)", "Invalid acquisition mode. Available modes:\n    Grid\n    Centroid (beta)\n")]
        public void Parameter_OutsideItsBounds_IsInvalidWithItsHint(string name, object value, string hint)
        {
            LoadPlugin(null);
            var parameters = Plugin.CreateDataset(Workspace).Parameters;

            var parameter = Set(parameters, name, value);

            // Both the single parameter and the whole set must agree on validity.
            Assert.AreEqual(hint == null, parameter.IsValid);
            Assert.AreEqual(hint == null, parameters.IsValid);
            // A null hint and an empty hint are treated as the same thing.
            Assert.AreEqual(hint ?? "", parameter.IsValidHint ?? "");
            // ValidationErrors must hold exactly this one hint, since every other parameter keeps
            // its default.
            CollectionAssert.AreEqual(hint == null ? new string[0] : new[] { hint }, parameters.ValidationErrors);
        }

        [Test]
        public void Elements_WithANullEntry_AreInvalidWithTheNameHint()
        {
            LoadPlugin(null);
            var elements = Plugin.CreateDataset(Workspace).Parameters.Elements;

            // A null element name is reported with the same hint as an empty one.
            elements.SetElements(new List<string> { "Si", null });

            Assert.IsFalse(elements.IsValid);
            Assert.AreEqual("'' is an invalid element. An element needs a name\n", elements.IsValidHint);
        }

        [TestCase(-0.5, 0.0)]
        [TestCase(1.5, 1.0)]
        [TestCase(0.25, 0.25)]
        public void BseThreshold_IsClampedIntoZeroToOne(double value, double expected)
        {
            LoadPlugin(null);
            var threshold = Plugin.CreateDataset(Workspace).Parameters.BseThreshold;

            // Out-of-range thresholds are clamped rather than rejected, as both the value and
            // IsValid show.
            threshold.Value = value;

            Assert.AreEqual(expected, threshold.Value);
            Assert.IsTrue(threshold.IsValid);
        }

        [TestCase("Grid", ScanMode.Grid)]
        [TestCase("Centroid (beta)", ScanMode.Centroid)]
        public void AcquisitionMode_AcceptedModeMapsToItsScanMode(string value, ScanMode expected)
        {
            LoadPlugin(null);
            // The cast to the concrete type is needed to reach GetValueAsScanMode, which the
            // interface does not expose.
            var mode = (DatasetParameterAcquisitionMode)Plugin.CreateDataset(Workspace).Parameters.AcquisitionMode;

            mode.Value = value;

            Assert.IsTrue(mode.IsValid);
            Assert.AreEqual(expected, mode.GetValueAsScanMode());
        }

        [TestCase("DwellTime", 0.0005, 0.008, DwellHint)]
        [TestCase("XRaySpacing", 0.01, 8e-6, SpacingHint)]
        [TestCase("Elements", "Si,Xyz", "Si,O", XyzHint)]
        [TestCase("SystemType", "", "Quanta FEG", SystemHint)]
        public void CanAcquire_FalseWithThePluginsHintWhileAParameterIsInvalid(string name, object invalid, object valid, string hint)
        {
            LoadPlugin();
            var dataset = CreateDataset();
            var changes = 0;
            dataset.CanAcquireChanged += (s, e) => changes++;
            Assert.IsTrue(dataset.CanAcquire, dataset.CanAcquireHint);

            Set(dataset.Parameters, name, invalid);
            Assert.IsFalse(dataset.CanAcquire);
            CollectionAssert.AreEqual(new[] { hint }, dataset.Parameters.ValidationErrors);
            // CanAcquireHint is the parameter's hint followed by a newline, and it becomes empty
            // again once the value is valid.
            Assert.AreEqual(hint + "\n", dataset.CanAcquireHint);
            // The count only has to be above zero, so extra events are allowed.
            Assert.Greater(changes, 0, "the host is told that CanAcquire changed");

            Set(dataset.Parameters, name, valid);
            Assert.IsTrue(dataset.CanAcquire);
            Assert.AreEqual("", dataset.CanAcquireHint);
        }

        /// <summary>
        /// Fill sets the entries in the Values table's order.
        /// </summary>
        private static void Fill(IDataSetParameters parameters)
        {
            foreach (var value in Values) Set(parameters, value.Key, value.Value);
        }

        private static void AssertValues(Func<string, object> read)
        {
            // The parameter name is the assertion message, so a failure names the field that did
            // not round-trip.
            foreach (var value in Values) Assert.AreEqual(Text(value.Value), Text(read(value.Key)), value.Key);
        }

        /// <summary>
        /// The invariant culture keeps the decimal point fixed, so text such as 4E-06 compares the
        /// same on any machine.
        /// </summary>
        private static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// The property is looked up on the interface type; an unknown name yields a null property,
        /// and calling GetValue on it throws.
        /// </summary>
        private static IDataSetParameter Param(IDataSetParameters parameters, string name) =>
            (IDataSetParameter)typeof(IDataSetParameters).GetProperty(name).GetValue(parameters);

        // Sets a parameter by name as the host does; Elements take a comma-separated list.
        private static IDataSetParameter Set(IDataSetParameters parameters, string name, object value)
        {
            var parameter = Param(parameters, name);
            // Splitting on commas turns "Si," into "Si" and an empty entry, which is what the
            // empty-name case relies on.
            if (parameter is IElements elements) elements.SetElements(((string)value).Split(',').ToList());
            else parameter.GetType().GetProperty("Value").SetValue(parameter, parameter is IExternalDatasetId ? Guid.Parse((string)value) : value);
            return parameter;
        }

        private static object Get(IDataSetParameters parameters, string name)
        {
            var parameter = Param(parameters, name);
            // Elements are joined with commas, mirroring how Set splits them.
            return parameter is IElements elements ? string.Join(",", elements.GetElements()) : parameter.GetType().GetProperty("Value").GetValue(parameter);
        }
    }
}
