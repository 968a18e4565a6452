/*
 * Tests check that the plug-in loads, connects and shuts down, and that the service locator is
 * thread-safe. Most tests start the plug-in through the base class's LoadPlugin, get services from
 * FenvazaServices and create datasets on Workspace. Connection state is then read from
 * IConnectionService around StartBatchAcquisition, StopBatchAcquisition and Plugin.Dispose. Two
 * tests drive a separate ServiceLocator from their own threads: one checks that a service is
 * created only once, the other that a failed initialisation can be followed by a successful one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Fenvaza.Bruker.Services;
using Fenvaza.Bruker.Services.ConnectionService;
using Fenvaza.Bruker.Services.ServiceContainer;
using Fenvaza.Bruker.Services.TokenAuthorizationService;
using Fei.Applications.NanoMineral.Database;
using Fenvaza.Interface.HealthCheck;
using NUnit.Framework;

namespace Fenvaza.Bruker.Tests
{
    [TestFixture]
    public class PluginTests : PluginTestBase
    {
        [Test]
        public void Load_RegistersAndInitialisesServices_AndDisposeDisconnects()
        {
            LoadPlugin();

            Assert.IsTrue(FenvazaServices.Current.IsServicesInitialized);
            // Connect returns a disposable context, and the using block releases it before the
            // connection checks begin.
            using (var mre = FenvazaServices.Get<IMineralReferenceDbContextFactory>().Connect())
            {
                CollectionAssert.IsNotEmpty(mre.RecipesList, "the MRE database is migrated and readable");
            }

            var connection = FenvazaServices.Get<IConnectionService>();
            // Starting a batch acquisition opens the connection, so that Dispose afterwards has a
            // live connection to end.
            Plugin.CreateDataset(Workspace).StartBatchAcquisition();
            Assert.IsTrue(connection.IsConnected);
            Plugin.Dispose();
            Plugin = null;
            Assert.IsNull(connection.GetBrukerService(), "disposing the plug-in ends the Bruker connection");
        }

        [Test]
        public void ServiceLocator_ConcurrentFirstRequests_CreateTheServiceOnce()
        {
            var locator = new ServiceLocator();
            int created = 0;
            // The factory counts its runs and sleeps 300 ms, so the second thread asks for the
            // service while the first creation is still running; two runs would show as created ==
            // 2 and two different lists.
            locator.RegisterService<List<int>>(() =>
            {
                Interlocked.Increment(ref created);
                Thread.Sleep(300);
                return new List<int>();
            });
            var services = new List<int>[2];
            // Each thread writes only its own slot, services[i], with i captured separately by
            // each Select call.
            var threads = Enumerable.Range(0, 2).Select(i => new Thread(() => services[i] = locator.GetService<List<int>>())).ToList();

            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());

            // created is read only after both Join calls return, so every increment made by the
            // threads is visible here.
            Assert.AreEqual(1, created);
            Assert.AreSame(services[0], services[1]);
        }

        [Test]
        public void ServiceLocator_InitializationFails_ANewLoadOnAnotherThreadInitializes()
        {
            var locator = new ServiceLocator();
            var fail = true;
            // The factory reads fail each time it runs, so setting it to false later lets the next
            // initialisation succeed.
            locator.RegisterService<List<int>>(() => fail ? throw new InvalidOperationException("no MRE database") : new List<int>());
            Assert.Throws<InvalidOperationException>(() => locator.InitializeServices());

            fail = false;
            // The thread is a background thread and Join waits at most 5000 ms, so a locator left
            // blocked by the failure fails the assertion instead of hanging the test run.
            var load = new Thread(locator.InitializeServices) { IsBackground = true };
            load.Start();

            Assert.IsTrue(load.Join(5000), "the failed initialisation released the service locator");
            Assert.IsTrue(locator.IsServicesInitialized);
        }

        [Test]
        public void About_NamesThePlugin()
        {
            LoadPlugin(null);

            Assert.AreEqual(new Guid("f2581e08-8cc5-46a5-9104-ce47593f49b8"), Plugin.About.Id);
            Assert.AreEqual("BrukerFenvaza", Plugin.About.FenvazaName);
            Assert.AreEqual("Bruker", Plugin.About.ApplicationName);
            Assert.AreEqual(new Version(1, 0), Plugin.About.FenvazaVersion);
            CollectionAssert.IsNotEmpty(Plugin.About.DetectorModels);
        }

        [Test]
        public void HealthCheck_HealthyOnceTheBrukerServiceAnswers()
        {
            LoadPlugin();

            Assert.AreEqual(HealthStatus.Healthy, Plugin.HealthCheck.Status);
            StringAssert.StartsWith("Connected to Bruker at net.tcp://", Plugin.HealthCheck.Hint);
        }

        [Test]
        public void HealthCheck_UnhealthyWithHintWhenNothingAnswers()
        {
            LoadPlugin(null);
            var dataset = Plugin.CreateDataset(Workspace);
            // Starting a batch with nothing answering must not throw, because the asserts below
            // read the resulting state.
            dataset.StartBatchAcquisition();

            Assert.AreEqual(HealthStatus.Unhealthy, Plugin.HealthCheck.Status);
            StringAssert.StartsWith("Cannot connect to Bruker", Plugin.HealthCheck.Hint);
            Assert.IsFalse(dataset.CanAcquire);
        }

        [Test]
        public void BatchAcquisition_ConnectsAndDisconnects()
        {
            LoadPlugin();
            var connection = FenvazaServices.Get<IConnectionService>();
            var dataset = Plugin.CreateDataset(Workspace);

            dataset.StartBatchAcquisition();
            Assert.IsTrue(connection.IsConnected);
            Assert.IsNotNull(connection.GetBrukerService());
            Assert.IsTrue(dataset.CanAcquire);

            // Stopping the batch drops the remote service again, so each connection lasts only as
            // long as its batch.
            dataset.StopBatchAcquisition();
            Assert.IsNull(connection.GetBrukerService());
        }

        /// <summary>
        /// Both an empty string and a Base64 string must be refused.
        /// </summary>
        [TestCase("")]
        [TestCase("c29tZSB0b2tlbg==")]
        public void TokenAuthorization_RefusesEveryToken(string token)
        {
            LoadPlugin(null);
            var service = new TokenAuthorizationService();

            // A refusal can show up either as false or as a FormatException; both pass the test.
            try
            {
                Assert.IsFalse(service.VerifyApplicationAccessToken(token));
            }
            catch (FormatException)
            {
                // the placeholder identity token is no Base64 text: no token gets through
            }
            // Whichever way verification ended, the service must not be left authorised.
            Assert.IsFalse(service.IsAuthorized);
        }
    }
}
