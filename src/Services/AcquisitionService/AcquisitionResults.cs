/*
 * Groups an acquisition's output in three public lists, each created empty so callers can add to
 * them at once: results, extra files and scan-map images.
 */
using System.Collections.Generic;
using Fenvaza.Bruker.FenvazaModel.DatasetModel.ResultsModel;
using Fenvaza.Bruker.Services.AcquisitionService.Acquisition;

namespace Fenvaza.Bruker.Services.AcquisitionService
{
    public class AcquisitionResults
    {
        public List<AcquisitionResult> Results = new List<AcquisitionResult>();
        public List<ResultFile> ExtraFiles = new List<ResultFile>();
        public List<ResultFile> ScanMapImages = new List<ResultFile>();
    }
}
