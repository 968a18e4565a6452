/*
 * Holds a dictionary that maps particle fragments to lists of grain regions, together with the
 * particle separation parameters. The constructor stores both references as given, without copying
 * the dictionary.
 */
using System.Collections.Generic;
using ClassifiedResult.Interface.Particles;
using ImageProcessing.ParticleProcessing;

namespace Fenvaza.Bruker.Services.ScanMapService
{
    public class FoundGrainsResults
    {
        public Dictionary<IParticleFragment<byte>, List<GrainRegion>> FragmentsAndGrainsLut { get; }

        public IParticlesSeparationParams ParticlesSeparationParams { get; }

        public FoundGrainsResults(Dictionary<IParticleFragment<byte>, List<GrainRegion>> fragmentsAndGrains, IParticlesSeparationParams particlesSeparationParams)
        {
            FragmentsAndGrainsLut = fragmentsAndGrains;
            ParticlesSeparationParams = particlesSeparationParams;
        }
    }
}
