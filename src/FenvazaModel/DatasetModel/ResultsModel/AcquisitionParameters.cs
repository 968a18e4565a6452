using System.Collections.Generic;
using Fenvaza.Interface.Dataset;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.ResultsModel
{
    /// <summary>
    /// Implementation of <see cref="IAcquisitionParameters"/>
    /// Information from this class will be store together with results,
    /// like position of XRay results in map 
    /// </summary>
    public class AcquisitionParameters : IAcquisitionParameters
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        /// <summary>
        /// No initializer, so this is null until assigned; X, Y and Z default to 0.
        /// </summary>
        public List<string> InputImageFiles { get; set; }
    }
}
