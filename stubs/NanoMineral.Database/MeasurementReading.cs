// Stand-in for the NanoMineral particle reading and report types: the measured points and quantified elements of a
// workspace's measurement database read back as report records.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Fei.Applications.NanoMineral.Database;
using Fei.Applications.NanoMineral.Report.Types;

namespace Fei.Applications.NanoMineral.Report.Types
{
    public class MeasuredPointRecord
    {
        public long Id { get; set; }
        public Guid TileSetId { get; set; }
        public Point Tile { get; set; }
        public Point Position { get; set; }
        public Rectangle RepresentedRegion { get; set; }
        public int SpectrumId { get; set; }
        public double LiveTime { get; set; }
        public double RealTime { get; set; }
        public bool IsLongAcquisition { get; set; }
        public List<QuantificationRecord> Quantifications { get; } = new List<QuantificationRecord>();
    }

    public class QuantificationRecord
    {
        public int AtomicNumber { get; set; }
        public string Element { get; set; }
        public double Concentration { get; set; }
    }
}

namespace Fei.Applications.NanoMineral.Database.ParticleReading
{
    public static class MeasurementReader
    {
        /// <summary>The points (with their quantifications) of the workspace's measurement database, in the order written.</summary>
        public static List<MeasuredPointRecord> ReadMeasuredPoints(string workspace)
        {
            var path = Path.Combine(workspace, XRayDbContextFactory.DatabaseFileName);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The workspace has no measurement database", path);
            }

            var points = new List<MeasuredPointRecord>();
            var byId = new Dictionary<long, MeasuredPointRecord>();
            using (var connection = XRayDbContextFactory.Open(path))
            {
                using (var command = XRayDbContextFactory.Command(connection, null,
                    "SELECT Id, TileSetId, TileX, TileY, PositionX, PositionY, RegionX, RegionY, RegionWidth, RegionHeight, SpectrumId, " +
                    "LiveTime, RealTime, IsLongAcquisition FROM MeasuredPoints ORDER BY Id"))
                using (var r = command.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var point = new MeasuredPointRecord
                        {
                            Id = r.GetInt64(0),
                            TileSetId = Guid.Parse(r.GetString(1)),
                            Tile = new Point(r.GetInt32(2), r.GetInt32(3)),
                            Position = new Point(r.GetInt32(4), r.GetInt32(5)),
                            RepresentedRegion = new Rectangle(r.GetInt32(6), r.GetInt32(7), r.GetInt32(8), r.GetInt32(9)),
                            SpectrumId = r.GetInt32(10),
                            LiveTime = r.GetDouble(11),
                            RealTime = r.GetDouble(12),
                            IsLongAcquisition = r.GetInt64(13) != 0
                        };
                        points.Add(point);
                        byId[point.Id] = point;
                    }
                }

                using (var command = XRayDbContextFactory.Command(connection, null,
                    "SELECT MeasuredPointId, AtomicNumber, Element, Concentration FROM QuantifiedElements ORDER BY Id"))
                using (var r = command.ExecuteReader())
                {
                    while (r.Read())
                    {
                        byId[r.GetInt64(0)].Quantifications.Add(new QuantificationRecord
                        {
                            AtomicNumber = r.GetInt32(1),
                            Element = r.IsDBNull(2) ? null : r.GetString(2),
                            Concentration = r.GetDouble(3)
                        });
                    }
                }
            }

            return points;
        }
    }
}
