/*
 * Wraps one quantified element result behind an interface.
 */
using Fei.Applications.NanoMineral.BasicTypes.Models;

namespace Fenvaza.Bruker.Common
{
    public interface IQuantifiedElementWrapper

    {
        QuantifiedElement QuantifiedElement { get; }
    }
}
