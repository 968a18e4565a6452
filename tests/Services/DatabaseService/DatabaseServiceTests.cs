using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Drawing;
using Fenvaza.Bruker.Services.DatabaseService.Types;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.ServiceContainer;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using Fei.Applications.NanoMineral.Database;
using Fei.Applications.NanoMineral.Utils;
using NUnit.Framework;
using Rhino.Mocks;

namespace Fenvaza.Bruker.Services.DatabaseService
{
    /// <summary>
    /// NUnit tests for DatabaseService that use Rhino Mocks stubs. The constructor points
    /// FenvazaServices at a thread-static locator field. SetUp replaces that field with a fresh
    /// stub before each test and registers a logging mock and a context factory-factory. The
    /// factory it returns connects to a stubbed context for any arguments. The service is built
    /// without parameters, so it reaches these stubs only through the locator.
    /// </summary>
    [TestFixture]
    public class DatabaseServiceTests
    {
        private IXRayDbContextFactoryFactory xRayDbContextFactoryFactoryStub;
        private IXRayDbContextFactory xRayDbContextFactoryStub;
        private IXRayDbContext xRayDbContext;
        /// <summary>
        /// Each test thread sees its own copy of this field. The provider lambda reads it at call
        /// time, so services get the stub most recently created by SetUp.
        /// </summary>
        [ThreadStatic] private static IServiceLocator serviceLocatorStub;

        public DatabaseServiceTests()
        {
            // A lambda is registered instead of the stub itself because the stub does not exist
            // until SetUp runs, and it is replaced before every test.
            FenvazaServices.SetLocationProvider(() => serviceLocatorStub);
        }

        [SetUp]
        public void SetUp()
        {
            serviceLocatorStub = MockRepository.GenerateStub<IServiceLocator>();
            serviceLocatorStub.Stub(i => i.GetService<ILoggingService>()).Return(MockRepository.GenerateMock<ILoggingService>());

            xRayDbContext = MockRepository.GenerateStub<IXRayDbContext>();

            xRayDbContextFactoryStub = MockRepository.GenerateStub<IXRayDbContextFactory>();
            // Is.Anything matches every DbConnectMode, so the test does not depend on which mode
            // the service uses to connect.
            xRayDbContextFactoryStub.Stub(f => f.Connect(Arg<DbConnectMode>.Is.Anything)).Return(xRayDbContext);

            xRayDbContextFactoryFactoryStub = MockRepository.GenerateStub<IXRayDbContextFactoryFactory>();
            // Any database name and retry settings are accepted, so the service's own choices for
            // these never stop the stubbed factory from being returned.
            xRayDbContextFactoryFactoryStub.Stub(ff => ff.CreateFactoryForEmptyMeasurementDb(Arg<string>.Is.Anything, Arg<RetryStrategySettings>.Is.Anything)).Return(xRayDbContextFactoryStub);

            serviceLocatorStub.Stub(i => i.GetService<IXRayDbContextFactoryFactory>()).Return(xRayDbContextFactoryFactoryStub);
        }

        [TearDown]
        public void TearDown()
        {
            // Only the instance fields are cleared here; serviceLocatorStub stays set until the
            // next SetUp overwrites it.
            xRayDbContextFactoryFactoryStub = null;
            xRayDbContextFactoryStub = null;
            xRayDbContext = null;
        }

        private DatabaseService CreateServiceUnderTest()
        {
            return new DatabaseService();
        }

        private MeasuredPoint CreateMeasuredPoint()
        {
            // Only the two new Guids change between calls, so each created point differs from the
            // other in the list.
            return new MeasuredPoint(Guid.NewGuid(), Point.Empty, Point.Empty, Rectangle.Empty, null, Guid.NewGuid(), null, 1, 2, 3);
        }

        [Test]
        public void SaveMeasuredPoints_SavesAllExpectedPoints()
        {
            List<MeasuredPoint> savedPoints = new List<MeasuredPoint>();
            DbSet<MeasuredPoint> measuredPointsStub = MockRepository.GenerateStub<DbSet<MeasuredPoint>>();
            // WhenCalled copies every point from the AddRange argument into savedPoints, so the
            // assertion sees exactly what the service passed. Return(null) satisfies AddRange's
            // return type.
            measuredPointsStub.Stub(sps => sps.AddRange(Arg<IEnumerable<MeasuredPoint>>.Is.Anything))
                .WhenCalled(p =>
                {
                    var points = (IEnumerable<MeasuredPoint>) p.Arguments[0];
                    foreach (var point in points)
                    {
                        savedPoints.Add(point);
                    }
                })
                .Return(null);
            xRayDbContext.Stub(x => x.MeasuredPoints).Return(measuredPointsStub);

            bool dbSaved = false;
            // The flag records that SaveChanges was called at least once. It does not check
            // whether that call came after AddRange.
            xRayDbContext.Stub(x => x.SaveChanges())
                .WhenCalled(p => { dbSaved = true; })
                .Return(0);

            List<MeasuredPoint> points = new List<MeasuredPoint>()
            {
                CreateMeasuredPoint(),
                CreateMeasuredPoint()
            };
            XrayIOIdentifier xrayIOIdentifier = new XrayIOIdentifier(Guid.NewGuid(), Point.Empty);
            DatabaseService databaseService = CreateServiceUnderTest();
            databaseService.SaveMeasuredPoints(points, xrayIOIdentifier);

            // The two lists are compared element by element, so the service must pass the points
            // in their original order.
            Assert.AreEqual(points, savedPoints, "Measured points saved did not match the ones passed to be saved.");
            Assert.IsTrue(dbSaved, "Database was not saved after changes were made.");
        }
    }
}
