/*
 * Pairs a result file path with a name; Results deduplicates on both.
 */
using Fenvaza.Interface.Dataset.Results;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.ResultsModel
{
    public class ResultFile : IResultFile
    {
        public string Name { get; set; }
        public string File { get; set; }
    }
}
