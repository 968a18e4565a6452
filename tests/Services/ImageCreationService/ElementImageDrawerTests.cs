/*
 * Unit tests that check ElementImageDrawer fills each quantified element's region of an 8-bit
 * greyscale bitmap with a grey level set by that element's concentration. Each test builds two
 * side-by-side 512x512 regions that share one atomic number and draws them into a 1024x1024
 * indexed bitmap. It then passes the bitmap to a pixel checker. The positive test asks about the
 * drawn element, and the negative test asks about an atomic number that is not in the list. The
 * drawer is recreated in SetUp and cleared in TearDown, so no test sees another test's drawer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using NUnit.Framework;

namespace Fenvaza.Bruker.Services.ImageCreationService
{
    public class ElementImageDrawerTests
    {
        private ElementImageDrawer elementImageDrawer;

        [SetUp]
        public void SetUp()
        {
            elementImageDrawer = new ElementImageDrawer();
        }

        [TearDown]
        public void TearDown()
        {
            elementImageDrawer = null;
        }

        /// <summary>
        /// The same test runs once with atomic number 20 and once with 8; both regions always use
        /// the case's number, so every checked region matches it.
        /// </summary>
        [TestCase(20)]
        [TestCase(8)]
        public void DrawElementImage_ExpectedQuantifiedElementsImageContainsElementXRays_ReturnTrue(int elementAtomicNumber)
        {
            // Arrange
            var quantifiedElement1 = CreateQuantifiedElement(0, 0, 512, 512, elementAtomicNumber, .2);
            // The second region starts at x 512, so the two 512-wide regions tile the top half of
            // the image without overlapping; rows 512 to 1023 are never checked.
            var quantifiedElement2 = CreateQuantifiedElement(512, 0, 512, 512, elementAtomicNumber, .5);
            var quantifiedElements = new List<QuantifiedElement> { quantifiedElement1, quantifiedElement2 };
            var elementImage = Create8BitGreyscale(new Size(1024, 1024));

            // Act
            elementImageDrawer.DrawElementImage(quantifiedElements, elementImage);

            // Assert
            Assert.IsTrue(DoesImageContainsElementXrays(elementImage, elementAtomicNumber, quantifiedElements),
                $"Expected image to contains xrays for element atomic number: {elementAtomicNumber} but was not.");
        }

        [Test]
        public void DrawElementImage_NotExpectedQuantifiedElementsImageContainsElementXRays_ReturnFalse()
        {
            // Arrange
            var elementAtomicNumber = 20;
            var quantifiedElement1 = CreateQuantifiedElement(0, 0, 512, 512, elementAtomicNumber, .2);
            var quantifiedElement2 = CreateQuantifiedElement(512, 0, 512, 512, elementAtomicNumber, .5);
            var quantifiedElements = new List<QuantifiedElement> { quantifiedElement1, quantifiedElement2 };
            var elementImage = Create8BitGreyscale(new Size(1024, 1024));

            // Act
            elementImageDrawer.DrawElementImage(quantifiedElements, elementImage);

            // Assert
            var differentElement = 8;
            // No quantified element has atomic number 8, so the checker returns false at its
            // empty-match exit without reading any pixel.
            Assert.IsFalse(DoesImageContainsElementXrays(elementImage, differentElement, quantifiedElements),
                $"Expected image to not contains xrays for element atomic number: {differentElement} but it does.");
        }

        /// <summary>
        /// Wraps the rectangle in a MeasuredPoint with a new Guid and fixed remaining arguments,
        /// then pairs it with the atomic number and concentration.
        /// </summary>
        private QuantifiedElement CreateQuantifiedElement(int drawnX, int drawnY, int drawnWidth, int drawnHeight, int elementAtomicNumber, double concentration)
        {
            var drawnRegion = new Rectangle(drawnX, drawnY, drawnWidth, drawnHeight);
	        var measuredPoint = MeasuredPoint.CreateNew(Guid.NewGuid(), Point.Empty, Point.Empty, drawnRegion, null, null, 0, 1.0, 1.0);
            return new QuantifiedElement(measuredPoint, elementAtomicNumber, concentration);
        }

        private Bitmap Create8BitGreyscale(Size size)
        {
            // In an indexed format each pixel stores a palette index, so the palette below decides
            // what colour GetPixel reports.
            var bitmap = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
            // The flag lets the finally block dispose the bitmap only when palette setup throws;
            // on success the caller owns the bitmap.
            var success = false;

            try
            {
                // Create a color palette with 256 gray scales
                var grayscalePalette = bitmap.Palette;
                foreach (var i in Enumerable.Range(0, 256))
                {
                    // Entry i becomes opaque grey (i, i, i), so a pixel holding index 51 reads
                    // back as (51, 51, 51).
                    grayscalePalette.Entries[i] = Color.FromArgb(i, i, i);
                }
                bitmap.Palette = grayscalePalette;

                success = true;
                return bitmap;
            }
            finally
            {
                if (!success)
                {
                    bitmap.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns false when no quantified element has the atomic number; otherwise it returns
        /// true only if every pixel of every matching region equals that region's expected grey.
        /// </summary>
        private bool DoesImageContainsElementXrays(Bitmap elementImage, int elementAtomicNumber, List<QuantifiedElement> quantifiedElements)
        {
            // Get the quantified elements to draw
            var elementDrawingRectangles = quantifiedElements.Where(q => q.Element == elementAtomicNumber).ToList();

            if (!elementDrawingRectangles.Any())
            {
                return false;
            }

            foreach (var element in elementDrawingRectangles)
            {
                // Get the dimensions for the area in which the element exists
                var rectangleToDrawPixel = element.MeasuredPoint.RepresentedRegion;
                // x and y are offsets inside the region and are added to its origin when the pixel
                // is read.
                for (int x = 0; x < rectangleToDrawPixel.Width; x++)
                {
                    for (int y = 0; y < rectangleToDrawPixel.Height; y++)
                    {
                        // Get the color at the position
                        var pixelColor = elementImage.GetPixel(x + rectangleToDrawPixel.X, y + rectangleToDrawPixel.Y);

                        // Get the value that the pixel color is supposed to be based on the element concentration
                        // i.e. a concentration of 100% will be white, 0 % will be black
                        var concentration = Convert.ToInt32(Math.Floor(255 * element.Concentration));
                        // The level is floored, not rounded: 0.2 gives 255 * 0.2 = 51, so (51, 51,
                        // 51), and 0.5 gives 127.5, which becomes 127.
                        var expectedPixelColor = Color.FromArgb(concentration, concentration, concentration);

                        // Compare that color is the correct color - verifies both that color would be there, and that is IS there
                        if (pixelColor != expectedPixelColor)
                        {
                            // The first wrong pixel ends the whole scan.
                            return false;
                        }
                    }
                }
            }

            return true;
        }
    }
}
