/*
 * Tests how the connection service picks a Bruker endpoint by feeding it stubbed connections from
 * a stubbed factory and checking its connected state, status message, current service, change
 * event and disposal of unused channels. Each test registers a fresh service locator stub through
 * a static provider and gives the service a factory whose connections stand for one outcome: no
 * WCF link, a WCF link without hardware, a full link, or a second endpoint that connects late.
 * `Setup` must run before each test, because the service reads logging, performance logging and
 * configuration through that provider.
 */
using System;
using System.Threading;
using BrukerService.Interface;
using NUnit.Framework;
using Rhino.Mocks;
using Fenvaza.Bruker.Services.ConfigurationService;
using Fenvaza.Bruker.Services.ServiceContainer;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.PerformanceLoggingService;

namespace Fenvaza.Bruker.Services.ConnectionService
{
    [TestFixture]
    public class ConnectionServiceTests
    {
        /// <summary>
        /// Thread-static, so every test thread has its own locator stub, and tests running on other
        /// threads cannot swap it out.
        /// </summary>
        [ThreadStatic]
        private static IServiceLocator serviceLocatorStub;

        /// <summary>
        /// The provider lambda reads the field each time it is called, not once here. Each call
        /// therefore returns the stub that `Setup` last stored on the calling thread.
        /// </summary>
        public ConnectionServiceTests()
        {
            FenvazaServices.SetLocationProvider(() => serviceLocatorStub);
        }

        private IConfigurationService configurationService;

        /// <summary>
        /// Builds a new locator per test, so stubbed return values do not carry over from one test
        /// to the next.
        /// </summary>
        [SetUp]
        public virtual void Setup()
        {
            serviceLocatorStub = MockRepository.GenerateStub<IServiceLocator>();
            serviceLocatorStub.Stub(i => i.GetService<ILoggingService>()).Return(MockRepository.GenerateMock<ILoggingService>());
            serviceLocatorStub.Stub(i => i.GetService<IPerformanceLoggingService>()).Return(MockRepository.GenerateMock<IPerformanceLoggingService>());
            configurationService = MockRepository.GenerateStub<IConfigurationService>();
            serviceLocatorStub.Stub(s => s.GetService<IConfigurationService>()).Return(configurationService);

            // The configuration lists a single host address. The factories below ignore the
            // address they receive and return the same kind of stub for any string.
            configurationService.Stub(c => c.BrukerServiceHostIPs).Return(new[] { "127.0.0.1" });
        }

        /// <summary>
        /// Builds a connection that reports a WCF link, hands out a service stub, and returns true
        /// from `ConnectToHardware`. Every stage of a successful connection therefore passes.
        /// </summary>
        private IBrukerServiceConnection StubFullyConnectedBrukerConnection()
        {
            var brukerService = MockRepository.GenerateStub<IBrukerService>();
            var brukerServiceConnectionInstance = MockRepository.GenerateStub<IBrukerServiceConnection>();
            brukerServiceConnectionInstance.Stub(x => x.IsConnected).Return(true);
            brukerServiceConnectionInstance.Stub(x => x.BrukerService).Return(brukerService);
            brukerServiceConnectionInstance.Stub(x => x.ConnectToHardware()).Return(true);
            return brukerServiceConnectionInstance;
        }

        /// <summary>
        /// Only `ConnectToService` is stubbed here. `IsConnected` keeps the stub default of false,
        /// so the WCF connection attempt is seen to fail even though it was made.
        /// </summary>
        [Test]
        public void Connect_FailWcfConnections_NotConnected()
        {
            var brukerServiceConnectionInstance = MockRepository.GenerateStub<IBrukerServiceConnection>();
            bool connectToServiceCalled = false;

            // `WhenCalled` records the call without changing the stub's result. The test can then
            // tell a failed attempt apart from no attempt at all.
            brukerServiceConnectionInstance.Stub(x => x.ConnectToService()).WhenCalled(p => connectToServiceCalled = true);

            var factory = MockRepository.GenerateStub<IBrukerServiceConnectionFactory>();
            factory.Stub(x => x.CreateBrukerServiceConnection(Arg<string>.Is.Anything)).Return(brukerServiceConnectionInstance);

            IConnectionService toTest = new ConnectionService(factory);

            toTest.Connect();

            Assert.That(connectToServiceCalled, "Call to ConnectToService() on IBrukerServiceConnection was expected for initial wcf connection attempts, but was not called");
            Assert.That(!toTest.IsConnected, "Current connection should be false when failed to connect to any wcf service.");
            Assert.That(toTest.ConnectionStatusMessage, Is.Not.Null, "Connection status message must have some value when connection has failed.");
            Assert.That(toTest.GetBrukerService(), Is.Null, "current bruker service expected to be null when not connected");
        }

        /// <summary>
        /// The WCF link reports connected, but `ConnectToHardware` is not stubbed and so returns
        /// false. This is the case of a reachable service that cannot reach the tool.
        /// </summary>
        [Test]
        public void Connect_FailToolConnection_NotConnected()
        {

            var brukerService = MockRepository.GenerateStub<IBrukerService>();
            var invalidfullyConnectedBrukerConnection = MockRepository.GenerateStub<IBrukerServiceConnection>();
            bool invalidConnectionDisposed = false;

            // The disposal flag is set on the `IBrukerService` the connection exposes, not on the
            // connection itself. The assertion below therefore expects the service object to be
            // disposed.
            brukerService.Stub(x => x.Dispose()).WhenCalled(p => invalidConnectionDisposed = true);

            invalidfullyConnectedBrukerConnection.Stub(x => x.IsConnected).Return(true);
            invalidfullyConnectedBrukerConnection.Stub(x => x.BrukerService).Return(brukerService);

            var factory = MockRepository.GenerateStub<IBrukerServiceConnectionFactory>();
            factory.Stub(x => x.CreateBrukerServiceConnection(Arg<string>.Is.Anything)).Return(invalidfullyConnectedBrukerConnection);

            IConnectionService toTest = new ConnectionService(factory);

            toTest.Connect();

            Assert.IsFalse(toTest.IsConnected, "Current connection should be false when failed to connect to the brukerware from any service.");
            Assert.That(toTest.ConnectionStatusMessage, Is.Not.Null, "Connection status message must have some value when connection has failed.");
            Assert.That(invalidConnectionDisposed, "Wcf service connections that lack tool connections must be disposed.");
            Assert.That(toTest.GetBrukerService(), Is.Null, "current bruker service expected to be null when not connected");
        }

        /// <summary>
        /// Subscribes before `Connect` so the count covers every raise of the event during a single
        /// successful connect. The count must be exactly 1.
        /// </summary>
        [Test]
        public void Connect_ConnectToTool_Connected()
        {
            var fullyConnectedBrukerConnection = StubFullyConnectedBrukerConnection();

            var factory = MockRepository.GenerateStub<IBrukerServiceConnectionFactory>();
            factory.Stub(x => x.CreateBrukerServiceConnection(Arg<string>.Is.Anything)).Return(fullyConnectedBrukerConnection);

            IConnectionService toTest = new ConnectionService(factory);

            bool connectionChangedRaised = false;
            int connectChangeRaisedCount = 0;

            toTest.IsConnectedChanged += (sender, args) =>
                                          {
                                              connectionChangedRaised = true;
                                              connectChangeRaisedCount++;
                                          };

            toTest.Connect();

            Assert.That(toTest.IsConnected, "Current connection should be true when we can connect to the bruker hardware.");
            Assert.That(toTest.ConnectionStatusMessage, Is.Not.Null, "Connection status message must have some value when connection has passed.");
            Assert.IsTrue(connectionChangedRaised, "Connection changed expected to be raised");
            Assert.AreEqual(1, connectChangeRaisedCount, "Connection changed expected to be raised once on a successful connection");

        }

        /// <summary>
        /// The factory's first call returns a fully connected stub, and later calls return a
        /// connection that becomes connected only after a 500 ms delay. The test expects the first
        /// connection to be kept and the late one's service to be disposed once it arrives.
        /// </summary>
        [Test]
        public void Connect_OtherEndpointsConnectLater_TheirChannelsAreClosed()
        {
            var lateService = MockRepository.GenerateStub<IBrukerService>();
            var lateConnection = MockRepository.GenerateStub<IBrukerServiceConnection>();
            bool lateConnected = false, lateDisposed = false;
            // The sleep runs inside `ConnectToService`, so the late endpoint finishes its connect
            // only after `Connect` has already chosen the first one.
            lateConnection.Stub(x => x.ConnectToService()).WhenCalled(p => { Thread.Sleep(500); lateConnected = true; });
            // `IsConnected` is computed on each read from the flag, so it reads false before the
            // delayed connect and true after it.
            lateConnection.Stub(x => x.IsConnected).WhenCalled(p => p.ReturnValue = lateConnected);
            lateConnection.Stub(x => x.BrukerService).Return(lateService);
            lateConnection.Stub(x => x.ConnectToHardware()).Return(true);
            lateService.Stub(x => x.Dispose()).WhenCalled(p => lateDisposed = true);

            var connections = 0;
            var factory = MockRepository.GenerateStub<IBrukerServiceConnectionFactory>();
            // `connections++ == 0` compares the value before the increment. Call 0 gets a fresh
            // full connection, and calls 1, 2 and later all get the same `lateConnection`.
            factory.Stub(x => x.CreateBrukerServiceConnection(Arg<string>.Is.Anything))
                .WhenCalled(p => p.ReturnValue = connections++ == 0 ? StubFullyConnectedBrukerConnection() : lateConnection);

            IConnectionService toTest = new ConnectionService(factory);
            toTest.Connect();

            Assert.That(toTest.IsConnected, "the first endpoint to connect is used");
            // `After(3000, 50)` re-checks the flag every 50 ms for up to 3000 ms, which leaves
            // room for the 500 ms delay plus any background disposal.
            Assert.That(() => lateDisposed, Is.True.After(3000, 50), "channels of the other endpoints that connect later must be disposed");
        }
    }
}
