/*
 * Contract that decides which solid solutions need long-count acquisition and whether a measured
 * spectrum needs one. It gives the per-solution minimum photon counts and returns a point's
 * minimum through an out parameter. It is disposable.
 */
using System;
using System.Collections.Generic;
using Fenvaza.Interface.Dataset.Parameters;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.MineralDatabase;

namespace Fenvaza.Bruker.Common
{
    public interface ILongCountMineralJudge : IDisposable
    {
        List<SolidSolutionEntry> GetListOfLongCountSolidSolutions();

        bool AnyLongCountMineralDefined { get; }

        bool ShouldPerformLongCountAtMeasuredPoint(ISpectrum mineralSpectrum, out int minimumPhotonCount);

        IReadOnlyDictionary<SolidSolutionEntry, int> MinimumPhotonCountPerSolidSolution { get; }
    }
}
