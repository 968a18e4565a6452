/*
 * Builds one greyscale result image per dataset element and saves each as a 16-bit TIFF, with a
 * display colour taken from the first recipe in the MRE database. The constructor migrates that
 * database, either inline or on a background task. A ManualResetEvent makes CreateImages block
 * until that migration has finished or failed. CreateImages empties a temporary folder, sizes
 * every image on the first input image, and groups the quantified elements by atomic number. It
 * then hands each element's group to GenerateElementImage, which draws the regions through the
 * IElementImageDrawer, widens the pixels to 16 bits and writes the file.
 */
using Fenvaza.Bruker.Services.AcquisitionService;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Interface.Dataset;
using Fenvaza.Interface.Dataset.Parameters;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using Fei.Applications.NanoMineral.BasicTypes.Models.Colour;
using Fei.Applications.NanoMineral.Database;
using Nano.Utils.Common.QSUtils;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Fenvaza.Bruker.Services.ImageCreationService
{
    /// <summary>
    /// An <see cref="IImageCreationService"/> to create element result images
    /// </summary>
    public class ImageCreationService : IImageCreationService
    {
        /// <summary>
        /// Image creator to draw element image
        /// </summary>
        private IElementImageDrawer elementImageDrawer = new ElementImageDrawer();

        /// <summary>
        /// The MRE Database Factory
        /// </summary>
        private IMineralReferenceDbContextFactory mreDbFactory => FenvazaServices.Get<IMineralReferenceDbContextFactory>();

        /// <summary>
        /// Signals that initialization has finished
        /// </summary>
        private readonly ManualResetEvent initalized = new ManualResetEvent(false);

        /// <summary>
        /// The failure of the background initialization, if it failed
        /// </summary>
        private Exception initializationException;

        /// <summary>
        /// Initializes a new instance of <see cref="ImageCreationService"/>
        /// </summary>
        /// <param name="initializeSynchornously"></param>
        public ImageCreationService(bool initializeSynchornously = false)
        {
            // With synchronous start, a migration failure propagates out of the constructor
            // instead of being stored for CreateImages.
            if (initializeSynchornously)
            {
                Initialize();
            }
            else
            {
                // The continuation runs only when Initialize throws. Initialize never reaches its
                // own Set in that case, so the continuation stores the inner exception and
                // releases the event itself, and CreateImages then throws instead of waiting
                // forever.
                Task.Factory.StartNew(Initialize).ContinueWith(task =>
                {
                    initializationException = task.Exception.InnerException;
                    initalized.Set();
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        private void Initialize()
        {
            using (Log.Performance("Initialization"))
            {
                Log.Info("Migrating MRE database...");
                // Migration completes before the event is set, so no image creation reads the
                // database before its schema is current.
                mreDbFactory.MigrateToLatest();
                Log.Info("Migrating MRE database done");
                initalized.Set();
            }
        }

        /// <summary>
        /// Creates element images, waiting until initialization has finished
        /// </summary>
        /// <param name="parameters">Acquisition parameters</param>
        /// <param name="quantifiedElements">Quantified elements</param>
        /// <param name="datasetParameters">Dataset parameters to obtain information from</param>
        /// <returns>Returns the <see cref="AcquisitionResults"/> object</returns>
        public AcquisitionResults CreateImages(IAcquisitionParameters parameters, IEnumerable<QuantifiedElement> quantifiedElements, IDataSetParameters datasetParameters)
        {
            // Blocks with no timeout and returns once Initialize succeeded or the faulted
            // continuation has stored its exception.
            initalized.WaitOne(Timeout.Infinite);
            if (initializationException != null)
            {
                throw new InvalidOperationException("Initialization of the image creation service failed", initializationException);
            }

            using (Log.Performance(string.Format("Create image results for x: {0} y: {1} z: {2}", parameters.X, parameters.Y, parameters.Z)))
            {
                // Every call deletes and recreates the folder, so image files returned by an
                // earlier call are gone afterwards.
                string dir = CreateImageDirectory();

                // Only the first input image is opened, and only for its width and height; an
                // empty list makes First throw.
                using (var img = Image.FromFile(parameters.InputImageFiles.First()))
                {
                    List<string> elements = datasetParameters.Elements.GetElements();
                    // Quantifications are keyed by their Element value, which is compared below
                    // with the parsed element's atomic number.
                    ILookup<int, QuantifiedElement> elementDict = quantifiedElements.ToLookup(quant => quant.Element);
                    AcquisitionResults results = new AcquisitionResults();

                    var elementColors = GetElementColorsFromNanomin();

                    // Produces one result per listed element, in dataset order, including elements
                    // that have no quantification.
                    foreach (var element in elements)
                    {
                        using (var bitmap = Create8BitGreyscale(new System.Drawing.Size(img.Width, img.Height)))
                        {
                            // An unknown symbol throws ArgumentException, which ends the whole
                            // call.
                            var elementResult = ElementParser.GetElementFromSymbol(element);
                            List<QuantifiedElement> quantificationsOfElements = new List<QuantifiedElement>();

                            if (elementDict.Contains(elementResult.AtomicNumber))
                                quantificationsOfElements = elementDict[elementResult.AtomicNumber].ToList();

                            // SingleOrDefault throws if the palette holds two colours for one
                            // atomic number; no match gives null, and the result is grey.
                            var elementcolor = elementColors.SingleOrDefault(c => c.AtomicNumber == elementResult.AtomicNumber);
                            results.Results.Add(GenerateElementImage(parameters, elementResult, quantificationsOfElements, bitmap, dir, elementcolor));
                        }
                    }
                    return results;
                }
            }
        }

        private AcquisitionService.Acquisition.AcquisitionResult GenerateElementImage(IAcquisitionParameters parameters, QSElement element, List<QuantifiedElement> quantificationsOfElements, Bitmap bitmap, string dir, ElementColour elementcolor)
        {
            // Without quantifications nothing is drawn, so the saved image stays as
            // Create8BitGreyscale made it.
            if (quantificationsOfElements.Any())
            {
                elementImageDrawer.DrawElementImage(quantificationsOfElements, bitmap);
            }
            Log.Info("Converting result image for element " + element.Name + " to 16bit...");
            var mat8 = BitmapConverter.ToMat(bitmap);
            var mat16 = new Mat(mat8.Width, mat8.Height, MatType.CV_16UC1);
            // The scale 257 maps the 8-bit range onto the full 16-bit range: 0 stays 0, 128
            // becomes 32896 and 255 becomes 65535.
            mat8.ConvertTo(mat16, MatType.CV_16UC1, 257);

            // The 16 bit image is saved as tif file.
            string path = Path.Combine(dir, $"Tile ({ parameters.X} {parameters.Y}) element { element.Name}-{Guid.NewGuid()}.tif");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(dir);

            // CreateNew throws if the file already exists; the Guid in the name keeps names
            // distinct within the folder.
            using (var fs = new System.IO.FileStream(path, System.IO.FileMode.CreateNew))
            {
                mat16.WriteToStream(fs, ".tif");

                Log.Info("Processed image saved at " + path);
            }
            mat16.Dispose();
            mat8.Dispose();

            System.Drawing.Color color = System.Drawing.Color.Gray;
            if (elementcolor is object)
            {
                color = System.Drawing.Color.FromArgb(elementcolor.Colour.A, elementcolor.Colour.R, elementcolor.Colour.G, elementcolor.Colour.B);
            }
            return new AcquisitionService.Acquisition.AcquisitionResult()
            {
                ImageFile = path,
                Color = color,
                ElementName = element.Name
            };
        }

        private static string CreateImageDirectory()
        {
            // Keep the path reasonably short.
            string dir = Path.Combine(Path.GetTempPath(), "BrukerImages");
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Returns an 8-bit indexed bitmap whose palette maps index i to grey (i, i, i), so a pixel
        /// byte reads directly as a grey level. The caller owns the bitmap and must dispose it.
        /// </summary>
        private Bitmap Create8BitGreyscale(System.Drawing.Size size)
        {
            var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format8bppIndexed);

            bool disposeBitmap = true;

            try
            {
                // The Palette getter returns a copy, so the edited palette has to be assigned back
                // below.
                var palette = bitmap.Palette;

                foreach (var i in Enumerable.Range(0, 256))
                    palette.Entries[i] = System.Drawing.Color.FromArgb(i, i, i);

                bitmap.Palette = palette;
                // Cleared only after setup succeeds: a failure disposes the bitmap in finally,
                // while success hands it to the caller undisposed.
                disposeBitmap = false;

                return bitmap;
            }
            finally
            {
                if (disposeBitmap)
                    bitmap.Dispose();
            }
        }

        /// <summary>
        /// Reads the element palette of the first recipe. A missing or empty recipe list logs an
        /// error and yields an empty list, so every element falls back to grey.
        /// </summary>
        private List<ElementColour> GetElementColorsFromNanomin()
        {
            //Get colors from recipe
            var colors = new List<ElementColour>();

            using (var db = mreDbFactory.Connect())
            {
                if (db.RecipesList != null)
                {
                    if (db.RecipesList.FirstOrDefault() != null)
                    {
                        colors = db.RecipesList.First().ElementPalette.ElementColours;
                    }
                    else
                    {
                        Log.Error("Unable to find a recipe to pull element colors for to correctly color element image results.");
                    }
                }
                else
                {
                    Log.Error("No recipe list found in MRE database. Unable to parse colors for element image results.");
                }
            }
            return colors;
        }
    }
}
