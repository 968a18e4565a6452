/*
 * Adapts a database rule set to IRuleSet, keeping only the mineral id and the long-acquisition
 * photon minimum.
 */
using Fei.Applications.NanoMineral.BasicTypes.Models;
using System;

namespace Fenvaza.Bruker.Common
{
    public class NanominMineralRuleSet : IRuleSet
    {
        public Guid MineralId { get; }

        public int? LongAcquisitionMinimumPhotons { get; }

        public NanominMineralRuleSet(RuleSet ruleSet)
        {
            // The id is rebuilt from its bytes into a System.Guid with the same value.
            MineralId = new Guid(ruleSet.Mineral.Id.AsGuid.ToByteArray());
            LongAcquisitionMinimumPhotons = ruleSet.LongAcquisitionMinimumPhotons;
        }
    }
}
