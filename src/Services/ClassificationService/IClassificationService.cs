/*
 * Contract for classifying collected X-rays: one method takes calibration settings for a new
 * classification, the other turns one tile's collected X-rays into quantified elements.
 */
using Fenvaza.Bruker.Services.ClassificationService.Types;
using Fenvaza.Bruker.Services.XRayCollectionService.Types;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Fenvaza.Bruker.Services.ClassificationService
{
    public interface IClassificationService
    {
        void PrepareForNewClassification(ClassificationCalibrationSettings settings);
        List<QuantifiedElement> ClassifyXRays(List<CollectedXRay> collectedXRays, Guid tileSetGuid, Point tile);
    }
}
