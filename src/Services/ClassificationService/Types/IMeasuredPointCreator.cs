/*
 * Contract for building a measured point from a collected X-ray, its tile position and a spectrum
 * id.
 */
using System.Drawing;
using Fenvaza.Bruker.Services.AcquisitionService.Types;
using Fei.Applications.NanoMineral.BasicTypes.Models;

namespace Fenvaza.Bruker.Services.ClassificationService.Types
{
    public interface IMeasuredPointCreator
    {
        MeasuredPoint CreateMeasuredPointFromXray(ISpectrumAndLocation collectedXRay, Point tile, int spectrumId);
    }
}
