/*
 * Mutable record of a point queued for long-count acquisition: its cache index, counts so far,
 * photon target, dwell spent, location and matched mineral. Position reads Location's coordinate
 * on each access.
 */
using System;
using System.Drawing;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;
using Fei.Applications.NanoMineral.BasicTypes;

namespace Fenvaza.Bruker.Services.AcquisitionService.Acquisition
{
    public class LongCountPoint
    {
        public int XrayIndex { get; set; }

        public long TotalCounts { get; set; }

        public long TargetPhotonCount { get; set; }

        public TimeSpan TotalDwellTime { get; set; }

        public XRayLocation Location { get; set; }

        public Point Position => Location.XRayCoordinate;

        public MineralId MatchingMineralId { get; set; }
    }
}
