using Fenvaza.Garvodor.Services.ClassificationService.Types;
using Fenvaza.Garvodor.Services.XRayCollectionService.Types;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Fenvaza.Garvodor.Services.ClassificationService
{
    public interface IClassificationService
    {
        void PrepareForNewClassification(ClassificationCalibrationSettings settings);
        List<QuantifiedElement> ClassifyXRays(List<CollectedXRay> collectedXRays, Guid tileSetGuid, Point tile);
    }
}
