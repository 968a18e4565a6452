/*
 * Checks that DatasetParameters.CopyFrom carries every listed parameter value from one instance to
 * another. SetUp installs a fresh locator stub per test that hands out stubbed settings and
 * configuration services, and the constructor points the shared FenvazaServices provider at that
 * stub. The test stores a modified DatasetConfig under one guid's string key and an untouched
 * DatasetConfig under another. It builds a DatasetParameters for each guid, asserts each pair of
 * values differs, copies, then asserts each pair matches.
 */
using Fenvaza.Bruker.Services.ConfigurationService;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.ServiceContainer;
using Fenvaza.Bruker.Services.SettingsService;
using NUnit.Framework;
using Rhino.Mocks;
using System;
using System.Collections.Generic;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.Parameters
{
    /// <summary>
    /// NUnit runs SetUp and TearDown around the test, so each run gets its own stubs.
    /// </summary>
    [TestFixture]
    public class DatasetParametersTests
    {
        // services mock
        [ThreadStatic]
        private static IServiceLocator serviceLocatorStub;
        /// <summary>
        /// Handed out by the locator for IConfigurationService, and kept in a field so SetUp can
        /// stub its properties after registering it.
        /// </summary>
        private IConfigurationService configurationService;
        /// <summary>
        /// Handed out for ISettingsService; the test stubs it per guid key to choose which
        /// DatasetConfig each parameters object sees.
        /// </summary>
        private ISettingsService settingsService;
        
        /// <summary>
        /// The provider lambda reads the ThreadStatic field each time it is called, so it returns
        /// the stub the current thread's SetUp stored, not the value at construction.
        /// </summary>
        public DatasetParametersTests() 
        {
            Services.FenvazaServices.SetLocationProvider(() => 
            {
                return serviceLocatorStub;
            });
        }
        
        [SetUp]
        public void SetUp()
        {
            
            // A new locator per test keeps stubbed returns from one test from leaking into the
            // next.
            serviceLocatorStub = MockRepository.GenerateStub<IServiceLocator>();
            settingsService = MockRepository.GenerateStub<ISettingsService>();
            serviceLocatorStub.Stub(s => s.GetService<ISettingsService>()).Return(settingsService);
            configurationService = MockRepository.GenerateStub<IConfigurationService>();
            serviceLocatorStub.Stub(s => s.GetService<IConfigurationService>()).Return(configurationService);
            // Fixed at 3 for every test; without it, a Rhino Mocks stub returns the type's default
            // of zero for this property.
            configurationService.Stub(c => c.MinimumGrainSizeInMicrons).Return(3);
        }
        
        /// <summary>
        /// Clears the thread's locator so the provider returns null afterward instead of this
        /// test's stub.
        /// </summary>
        [TearDown]
        public void TearDown()
        {
            
            settingsService = null;
            serviceLocatorStub = null;
        }
        
        [Test]
        public void CopyParametersCopiesAll()
        {
            // The guid's string form is the settings key that the stubs below answer to.
            var guid = Guid.NewGuid();
            
            //customize the default disables of "from" parameters
            var expectedParameters = new DatasetParameters(guid);
            
            // Each field is changed from a fresh DatasetConfig's value so the before-copy
            // inequality checks can pass.
            var expectedConfig = new DatasetConfig();
            // Doubling turns a default d into 2d, which differs from d whenever d is non-zero.
            expectedConfig.DwellTime *= 2;
            expectedConfig.Elements = new List<string> { "C", "O", "D", "Y" };
            expectedConfig.AcquisitionMode = "Hybrid";
            expectedConfig.XRaySpacing *= 2;
            expectedConfig.GrainSize *=2;
            expectedConfig.BseThreshold *=2;
            expectedConfig.TileImageHfw *=2;
            // A fresh random guid differs from the default config's id, so the ExternalDatasetId
            // check sees a change.
            expectedConfig.ExternalDatasetId = Guid.NewGuid();
            expectedConfig.BseDwellTime *= 2;
            expectedConfig.BseHighVoltage *= 2;
            
            // HasValue and GetValue are stubbed together for the same key. These stubs are
            // registered after expectedParameters was built and before any of its values are read.
            settingsService.Stub(s => s.HasValue(guid.ToString())).Return(true);
            settingsService.Stub(s => s.GetValue<DatasetConfig>(guid.ToString())).Return(expectedConfig);
            
            
            // A second, distinct key, so the two parameter objects read separate configs from the
            // same settings stub.
            var defaultGuid = Guid.NewGuid();
            // Left untouched so every field holds the value a new DatasetConfig starts with.
            var defaultConfig = new DatasetConfig();
            
            //leave the default to defaults
            var actualParameters = new DatasetParameters(defaultGuid);
            settingsService.Stub(s => s.HasValue(defaultGuid.ToString())).Return(true);
            settingsService.Stub(s => s.GetValue<DatasetConfig>(defaultGuid.ToString())).Return(defaultConfig);
            
            // Each AreNotEqual confirms the two sides start apart. A pair that started equal would
            // make its matching AreEqual after the copy prove nothing.
            NUnit.Framework.Assert.AreNotEqual(expectedParameters.DwellTime.Value, 
                                               actualParameters.DwellTime.Value, 
                                               "expected dwell time to be different before copy action, but wasn't.");
            // NUnit's AreNotEqual and AreEqual compare collections item by item, so if GetElements
            // returns a collection these checks are on content, not on the instance.
            NUnit.Framework.Assert.AreNotEqual(expectedParameters.Elements.GetElements(), 
                                               actualParameters.Elements.GetElements(), 
                                               "expected Elements time to be different before copy action, but wasn't.");
            NUnit.Framework.Assert.AreNotEqual(expectedParameters.AcquisitionMode.Value, 
                                               actualParameters.AcquisitionMode.Value,
                                               "expected AcquisitionMode time to be different before copy action, but wasn't.");
            NUnit.Framework.Assert.AreNotEqual(expectedParameters.XRaySpacing.Value, 
                                               actualParameters.XRaySpacing.Value, 
                                               "expected XRaySpacing time to be different before copy action, but wasn't.");
            NUnit.Framework.Assert.AreNotEqual(expectedParameters.GrainSize.Value, 
                                               actualParameters.GrainSize.Value, 
                                               "expected GrainSize time to be different before copy action, but wasn't.");
            NUnit.Framework.Assert.AreNotEqual(expectedParameters.BseThreshold.Value, 
                                               actualParameters.BseThreshold.Value, 
                                               "expected BseThreshold time to be different before copy action, but wasn't.");
            NUnit.Framework.Assert.AreNotEqual(expectedParameters.TileImageHfw.Value, 
                                               actualParameters.TileImageHfw.Value, 
                                               "expected TileImageHfw time to be different before copy action, but wasn't.");
            // Guids compare by value, so two distinct random guids are unequal.
            NUnit.Framework.Assert.AreNotEqual(expectedParameters.ExternalDatasetId.Value, 
                                               actualParameters.ExternalDatasetId.Value, 
                                               "expected ExternalDatasetId time to be different before copy action, but wasn't.");
            NUnit.Framework.Assert.AreNotEqual(expectedParameters.BseHighVoltage.Value, 
                                               actualParameters.BseHighVoltage.Value, 
                                               "expected BseHighVoltage time to be different before copy action, but wasn't.");
            NUnit.Framework.Assert.AreNotEqual(expectedParameters.BseDwellTime.Value, 
                                               actualParameters.BseDwellTime.Value, 
                                               "expected BseHighVoltage time to be different before copy action, but wasn't.");
            
            // Copies in one direction: actualParameters takes on expectedParameters' values, and
            // expectedParameters serves as the reference for the checks below.
            actualParameters.CopyFrom(expectedParameters);
            
            // Each AreEqual mirrors one AreNotEqual above, field for field. A parameter added to
            // CopyFrom is only covered once it has a pair here and a pair above.
            NUnit.Framework.Assert.AreEqual(expectedParameters.DwellTime.Value, 
                                               actualParameters.DwellTime.Value, 
                                               "expected dwell time to be the same after the copy action, but wasn't.");
            NUnit.Framework.Assert.AreEqual(expectedParameters.Elements.GetElements(), 
                                               actualParameters.Elements.GetElements(), 
                                               "expected Elements time to be the same after the copy action, but wasn't.");
            NUnit.Framework.Assert.AreEqual(expectedParameters.AcquisitionMode.Value, 
                                               actualParameters.AcquisitionMode.Value,
                                               "expected AcquisitionMode time to be the same after the copy action, but wasn't.");
            NUnit.Framework.Assert.AreEqual(expectedParameters.XRaySpacing.Value, 
                                               actualParameters.XRaySpacing.Value, 
                                               "expected XRaySpacing time to be the same after the copy action, but wasn't.");
            NUnit.Framework.Assert.AreEqual(expectedParameters.GrainSize.Value, 
                                               actualParameters.GrainSize.Value, 
                                               "expected GrainSize time to be the same after the copy action, but wasn't.");
            NUnit.Framework.Assert.AreEqual(expectedParameters.BseThreshold.Value, 
                                               actualParameters.BseThreshold.Value, 
                                               "expected BseThreshold time to be the same after the copy action, but wasn't.");
            NUnit.Framework.Assert.AreEqual(expectedParameters.TileImageHfw.Value, 
                                               actualParameters.TileImageHfw.Value, 
                                               "expected TileImageHfw time to be the same after the copy action, but wasn't.");
            NUnit.Framework.Assert.AreEqual(expectedParameters.ExternalDatasetId.Value, 
                                               actualParameters.ExternalDatasetId.Value, 
                                               "expected ExternalDatasetId time to be the same after the copy action, but wasn't.");
            NUnit.Framework.Assert.AreEqual(expectedParameters.BseHighVoltage.Value, 
                                               actualParameters.BseHighVoltage.Value, 
                                               "expected BseHighVoltage time to be the same after the copy action, but wasn't.");
            NUnit.Framework.Assert.AreEqual(expectedParameters.BseDwellTime.Value, 
                                               actualParameters.BseDwellTime.Value, 
                                               "expected BseHighVoltage time to be the same after the copy action, but wasn't.");
            
        }
    }
}
