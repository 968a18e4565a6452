/*
 * Converts one tile's collected X-rays into measured points and then into quantified elements,
 * saving each stage to the database. PrepareForNewClassification calibrates the classifier's
 * spectral engine from the given settings. Nothing in this class checks that calibration was done
 * before ClassifyXRays runs. ClassifyXRays builds one XrayIOIdentifier from the tile-set id and
 * tile. It uses that identifier for point creation, both saves and classification. The three
 * collaborators come from the FenvazaServices locator each time they are used.
 */
using System;
using System.Collections.Generic;
using Fenvaza.Bruker.Services.ClassificationService.Types;
using Fenvaza.Bruker.Services.DatabaseService;
using Fenvaza.Bruker.Services.DatabaseService.Types;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.XRayCollectionService.Types;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using Point = System.Drawing.Point;

namespace Fenvaza.Bruker.Services.ClassificationService
{
    public class ClassificationService : IClassificationService
    {
        /// <summary>
        /// Each property calls FenvazaServices.Get on every access instead of caching the result,
        /// so every use gets whatever the locator returns at that moment.
        /// </summary>
        private IDatabaseService databaseService => FenvazaServices.Get<IDatabaseService>();

        private IElementClassifier classifier => FenvazaServices.Get<IElementClassifier>();

        private IMeasuredPointCreator measuredPointCreator => FenvazaServices.Get<IMeasuredPointCreator>();


        public void PrepareForNewClassification(ClassificationCalibrationSettings settings)
        {
            SystemConfiguration systemConfiguration =
                new SystemConfiguration(settings.SemModel, settings.XrayDetectorModel, settings.BeamVoltageKeV);
            SystemCalibration systemCalibration =
                new SystemCalibration(settings.CurrentMnFwhmKv, settings.CountRateCalibration);
            
            Log.Info("Calibrate spectral engine");
            classifier.CalibrateSpectralEngine(systemConfiguration, systemCalibration);
        }

        /// <summary>
        /// Measured points are saved before any classification runs. If the classifier throws
        /// partway, the points are already saved but no quantifications are, and nothing is
        /// returned.
        /// </summary>
        public List<QuantifiedElement> ClassifyXRays(List<CollectedXRay> collectedXRays, Guid tileSetGuid, Point tile)
        {
            XrayIOIdentifier ioIdentifier = new XrayIOIdentifier(tileSetGuid, tile);
            var measuredPoints = CalculateMeasuredPoints(collectedXRays, ioIdentifier);
            databaseService.SaveMeasuredPoints(measuredPoints, ioIdentifier);

            var quantifiedElements = QuantifyMeasuredPoints(measuredPoints, ioIdentifier);
            databaseService.SaveQuantifications(quantifiedElements, ioIdentifier);
            return quantifiedElements;
        }

        private List<MeasuredPoint> CalculateMeasuredPoints(List<CollectedXRay> collectedXRays,
            XrayIOIdentifier xrayIOIdentifier)
        {
            Log.Info("Calculating measured points...");
            List<MeasuredPoint> measuredPoints = new List<MeasuredPoint>();

            int index = 0;
            foreach (var collectedXRay in collectedXRays)
            {
                // Point numbers are zero-based positions in the input list, so the third X-ray
                // gets 2. An empty input gives an empty list, which is still passed on to
                // SaveMeasuredPoints.
                int pointNumber = index++;
                measuredPoints.Add(measuredPointCreator.CreateMeasuredPointFromXray(collectedXRay, xrayIOIdentifier.TileSetGuid, xrayIOIdentifier.Tile, pointNumber));
            }

            Log.Info($"Calculated {measuredPoints.Count} measured points");
            return measuredPoints;
        }

        private List<QuantifiedElement> QuantifyMeasuredPoints(List<MeasuredPoint> measuredPoints,
            XrayIOIdentifier xrayIOIdentifier)
        {
            Log.Info("Quantifying measured points");
            List<QuantifiedElement> quantifiedElements = new List<QuantifiedElement>();
            foreach (var measuredPoint in measuredPoints)
            {
                // A point may yield any number of elements, including none. The results are
                // flattened in point order, so the returned list's length need not match the
                // number of points.
                List<QuantifiedElement> elements = classifier.Classify(measuredPoint, xrayIOIdentifier);
                foreach (var quantifiedElement in elements)
                {
                    quantifiedElements.Add(quantifiedElement);
                }
            }

            Log.Info($"Quantified {quantifiedElements.Count} elements");
            return quantifiedElements;
        }
    }
}
