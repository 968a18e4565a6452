/*
 * Tests for BrukerServiceLogCallback that check whether messages reach ILoggingService depending
 * on IConfigurationService.LogServiceInfoMessages. Info messages are expected only when the flag
 * is true, while warnings and errors are expected even when it is false. Each test stubs the flag
 * and hooks the matching logging method with WhenCalled to record that it ran. It then calls the
 * callback and asserts the recorded flag. The services come from a locator stub that SetUp
 * rebuilds and the constructor-registered provider reads.
 */
using System;
using Fenvaza.Bruker.Services.ConfigurationService;
using Fenvaza.Bruker.Services.ServiceContainer;
using NUnit.Framework;
using Rhino.Mocks;

namespace Fenvaza.Bruker.Services.LoggingService
{
    [TestFixture]
    public class BrukerServiceLogCallbackTests
    {
        private IServiceLocator serviceLocatorStub;
        private IConfigurationService configurationServiceStub;
        private ILoggingService loggingServiceStub;
        private BrukerServiceLogCallback logCallBackUnderTest;

        /// <summary>
        /// The provider lambda reads the field when invoked, so it returns whichever stub the
        /// latest SetUp created.
        /// </summary>
        public BrukerServiceLogCallbackTests()
        {
            FenvazaServices.SetLocationProvider(() => serviceLocatorStub);
        }

        [SetUp]
        public void SetUp()
        {
            serviceLocatorStub = MockRepository.GenerateStub<IServiceLocator>();
            configurationServiceStub = MockRepository.GenerateStub<IConfigurationService>();
            serviceLocatorStub.Stub(b => b.GetService<IConfigurationService>()).Return(configurationServiceStub);
            loggingServiceStub = MockRepository.GenerateStub<ILoggingService>();
            serviceLocatorStub.Stub(b => b.GetService<ILoggingService>()).Return(loggingServiceStub);
            // The callback is constructed only after both services are registered on the locator,
            // so it can resolve them whether it does so on construction or on each call.
            logCallBackUnderTest = new BrukerServiceLogCallback();
        }

        [TearDown]
        public void TearDown()
        {
            logCallBackUnderTest = null;
            configurationServiceStub = null;
            serviceLocatorStub = null;
        }

        [Test]
        public void DontLogInfoWhenConfigOff()
        {
            // The flag is stubbed inside each test before the callback is used, so each test
            // chooses its own setting.
            configurationServiceStub.Stub(c => c.LogServiceInfoMessages).Return(false);
            var infoLogCallMade = false;
            // Is.Anything matches any message and any source argument, so any LogInfo call sets
            // the flag.
            loggingServiceStub.Stub(l => l.LogInfo(Arg<string>.Is.Anything, Arg<string>.Is.Anything)).WhenCalled(p => infoLogCallMade = true);

            logCallBackUnderTest.OnInfo("test message", "unit tests");

            Assert.IsFalse(infoLogCallMade, "Log info call should not have been made when configuration set to ignore info calls.");
        }

        [Test]
        public void LogInfoWhenConfigOn()
        {
            configurationServiceStub.Stub(c => c.LogServiceInfoMessages).Return(true);
            var infoLogCallMade = false;
            loggingServiceStub.Stub(l => l.LogInfo(Arg<string>.Is.Anything, Arg<string>.Is.Anything)).WhenCalled(p => infoLogCallMade = true);

            logCallBackUnderTest.OnInfo("test message", "unit tests");

            Assert.IsTrue(infoLogCallMade, "Log info call should have been made when configuration set to listen.");
        }

        [Test]
        public void LogWarningsWhenConfigOff()
        {
            // The info setting is off here, so a recorded warning shows that warnings do not
            // depend on it.
            configurationServiceStub.Stub(c => c.LogServiceInfoMessages).Return(false);
            var warnLogCallMade = false;
            loggingServiceStub.Stub(l => l.LogWarning(Arg<string>.Is.Anything, Arg<Exception>.Is.Anything, Arg<string>.Is.Anything)).WhenCalled(p => warnLogCallMade = true);

            logCallBackUnderTest.OnWarn("test message", new Exception("test exception"), "unit tests");

            Assert.IsTrue(warnLogCallMade, "Warnings should still be logged even if logging config is off.");
        }

        [Test]
        public void LogErrirsWhenConfigOff()
        {
            configurationServiceStub.Stub(c => c.LogServiceInfoMessages).Return(false);
            var errorLogCallMade = false;
            // Errors are checked the same way with the info setting off: any LogError call sets
            // the flag.
            loggingServiceStub.Stub(l => l.LogError(Arg<string>.Is.Anything, Arg<Exception>.Is.Anything, Arg<string>.Is.Anything)).WhenCalled(p => errorLogCallMade = true);

            logCallBackUnderTest.OnError("test message", new Exception("test exception"), "unit tests");

            Assert.IsTrue(errorLogCallMade, "Errors should still be logged even if logging config is off.");
        }
    }
}
