/*
 * Rule set for one mineral: its id and an optional long-acquisition photon minimum.
 */
using System;

namespace Fenvaza.Bruker.Common
{
    public interface IRuleSet
    {
        Guid MineralId { get; }

        int? LongAcquisitionMinimumPhotons { get; }
    }
}
