/*
 * Wraps a QuantifiedElement so it can be passed around behind IQuantifiedElementWrapper.
 */
using Fei.Applications.NanoMineral.BasicTypes.Models;

namespace Fenvaza.Bruker.Common
{
    public class QuantifiedElementWrapper : IQuantifiedElementWrapper
    {
        public QuantifiedElement QuantifiedElement { get; }

        public QuantifiedElementWrapper(QuantifiedElement quantifiedElement)
        {
            QuantifiedElement = quantifiedElement;
        }
    }
}
