/*
 * Read-only configuration: simulation and logging switches, the detector type, the X-ray batch
 * size, the minimum grain size in microns, algorithm choice flags, service host addresses, and the
 * acquisition overheads per batch and per X-ray location.
 */
using System;
using System.Collections.Generic;

namespace Fenvaza.Bruker.Services.ConfigurationService
{
    public interface IConfigurationService
    {
        bool UseSimulatedResults { get; }
        string BrukerDetectorType { get; }
        int XrayBatchSize { get; }
        double MinimumGrainSizeInMicrons { get; }
        bool LogServiceInfoMessages { get; }
        bool UseNewParticlesSplitterAlgorithm { get; }
        bool UseNewGrainSegmentationAlgorithm { get; }
        IEnumerable<string> BrukerServiceHostIPs { get; }
        TimeSpan BrukerAcquisitionOverheadForBatch { get; }
        TimeSpan BrukerAcquisitionOverheadPerXrayLocation { get; }
    }
}
