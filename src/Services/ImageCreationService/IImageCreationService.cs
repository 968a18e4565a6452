/*
 * Contract that builds acquisition results, including images, from acquisition parameters,
 * quantified elements and dataset parameters.
 */
using System.Collections.Generic;
using Fenvaza.Bruker.Services.AcquisitionService;
using Fenvaza.Interface.Dataset;
using Fenvaza.Interface.Dataset.Parameters;
using Fei.Applications.NanoMineral.BasicTypes.Models;

namespace Fenvaza.Bruker.Services.ImageCreationService
{
    public interface IImageCreationService
    {
        AcquisitionResults CreateImages(IAcquisitionParameters parameters, IEnumerable<QuantifiedElement> quantifiedElements, IDataSetParameters datasetParameters);
    }
}
