/*
 * Checks that MeasuredPointCreator copies the tile set, tile and X-ray location into a measured
 * point, takes the timing values from the spectrum and leaves the spectrum itself unset.
 */
using System;
using System.Drawing;
using NUnit.Framework;
using Rhino.Mocks;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;
using Fenvaza.Bruker.Services.XRayCollectionService.Types;
using BrukerService.Interface.Types;

namespace Fenvaza.Bruker.Services.ClassificationService.Types
{
    [TestFixture]
    public class MeasuredPointCreatorTests
    {
        [Test]
        public void CreateMeasuredPointAsExpected()
        {
            // Every input gets a distinct non-default value, so a field that is swapped with
            // another or left at its default fails its own assertion.
            Guid tileSetId = Guid.NewGuid();
            Point tileId = new Point(2, 3);
            Point xrayPosition = new Point(42, 1);
            Rectangle xrayRegion = new Rectangle(12, 43, 151, 123);
            // The mask is a three-dimensional array. NUnit's AreEqual compares arrays by their
            // contents, so a copied mask with the same contents would also pass.
            var xrayRegionMask = new byte[3, 4, 5];
            var xrayMeasuredSpectrum = new XRaySpectrum
            {
                LifeTime = 42.0f,
                RealTime = 32.0f
            };

            XRayLocation xrayLocation = new XRayLocation(xrayPosition, xrayRegion, xrayRegionMask);
            CollectedXRay collectedXray = new CollectedXRay(xrayMeasuredSpectrum, xrayLocation);
            int index = 100;
            var creator = new MeasuredPointCreator();
            MeasuredPoint result = creator.CreateMeasuredPointFromXray(collectedXray, tileSetId, tileId, index);

            Assert.AreEqual(tileSetId, result.TileSetId, "created measured point did not have the correct tile set id set");
            Assert.AreEqual(tileId, result.TileId, "created measured point did not have the correct tile id set");
            Assert.AreEqual(xrayPosition, result.Position, "created measured point did not have the correct x-ray position set");
            Assert.AreEqual(xrayRegion, result.RepresentedRegion, "created measured point did not have the correct x-ray region set");
            Assert.AreEqual(xrayRegionMask, result.RepresentedRegionMask, "created measured point did not have the correct x-ray region mask set");
            // The point is expected to come back without its spectrum even though the X-ray
            // carries one.
            Assert.AreEqual(null, result.MeasuredSpectrum, "measured spectrum is expected to be set to null as we save it in a separate step, but it wasn't null.");
            // The spectrum's LifeTime property supplies the point's LiveTime: 42.0 in, 42.0
            // expected.
            Assert.AreEqual(xrayMeasuredSpectrum.LifeTime, result.LiveTime, "created measured point did not have the correct live time set");
            Assert.AreEqual(xrayMeasuredSpectrum.RealTime, result.RealTime, "created measured point did not have the correct real time set");
        }
    }
}
