/*
 * Swaps FenvazaServices' locator for a Rhino Mocks stub that returns a logging mock, a connection
 * stub and a live reliable service. It then runs Retry.Do with a delegate that throws
 * TimeoutException on its first call only. IsRetrying is recorded at each IsRetryingChanged event,
 * and a service disposed beforehand is checked to receive no events.
 */
using System;
using System.Collections.Generic;
using Fenvaza.Bruker.Services.ConnectionService;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.ServiceContainer;
using NUnit.Framework;
using Rhino.Mocks;

namespace Fenvaza.Bruker.Services.ReliableBrukerService
{
    [TestFixture]
    public class RetryTests
    {
        /// <summary>
        /// The location provider reads this field on whichever thread asks, so ThreadStatic keeps
        /// each test thread's stub apart.
        /// </summary>
        [ThreadStatic]
        private static IServiceLocator serviceLocatorStub;

        [Test]
        public void Do_CallFailsOnce_RetryingIsReportedWhileRetried_ByTheServicesNotDisposed()
        {
            serviceLocatorStub = MockRepository.GenerateStub<IServiceLocator>();
            FenvazaServices.SetLocationProvider(() => serviceLocatorStub);
            serviceLocatorStub.Stub(s => s.GetService<ILoggingService>()).Return(MockRepository.GenerateMock<ILoggingService>());
            serviceLocatorStub.Stub(s => s.GetService<IConnectionService>()).Return(MockRepository.GenerateStub<IConnectionService>());
            var disposed = new ReliableBrukerService();
            var disposedChanges = 0;
            disposed.IsRetryingChanged += (s, e) => disposedChanges++;
            // Disposed before the retry runs, so any notification reaching it would show as
            // disposedChanges above zero.
            disposed.Dispose();
            var service = new ReliableBrukerService();
            serviceLocatorStub.Stub(s => s.GetService<IReliableBrukerService>()).Return(service);
            var states = new List<bool>();
            service.IsRetryingChanged += (s, e) => states.Add(service.IsRetrying);
            var calls = 0;

            // The first call throws and the second returns IsRetrying as seen inside the retried
            // call; true means the flag was raised before the second attempt ran.
            var retryingOnSecondCall = Retry.Do(() => ++calls == 1 ? throw new TimeoutException("connection lost") : service.IsRetrying);

            Assert.IsTrue(retryingOnSecondCall);
            // Exactly one raise followed by one clear, in that order.
            CollectionAssert.AreEqual(new[] { true, false }, states);
            Assert.AreEqual(0, disposedChanges, "a disposed service is no longer told");
        }
    }
}
