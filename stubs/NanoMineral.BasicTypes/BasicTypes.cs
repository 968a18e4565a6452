// Stand-in for the NanoMineral basic types: SEM configuration and EDS calibration, measured spectra, mineral and
// solid solution identifiers, device names and the X-ray file interface.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Fei.Applications.NanoMineral.BasicTypes
{
    /// <summary>A spectrum as the analysers read it: channel counts and the energy calibration of the channels.</summary>
    public interface ISpectrumForClassification<T>
    {
        IReadOnlyList<T> ChannelCounts { get; }
        double EnergyPerChannelKeV { get; }
        /// <summary>Channel of zero energy: energy(ch) = (ch - ZeroPeakChannelOffset) * EnergyPerChannelKeV.</summary>
        int ZeroPeakChannelOffset { get; }
        double? ZeroPeakEnergyOffsetKeV { get; }
        double? LiveTime { get; }
        double? MnFWHMKv { get; }
        double BeamKeV { get; }
    }

    public interface ISpectrum : ISpectrumForClassification<long>
    {
        ISemConfiguration SystemConfig { get; }
        double? RealTime { get; }
        long TotalCounts { get; }
        ISpectrumForClassification<long> SpectrumForClassification { get; }
    }

    public interface ISemConfiguration
    {
        string SEMModel { get; }
        string XRayDetectorModel { get; }
        double BeamVoltageKeV { get; }
        bool IsIdenticalTo(ISemConfiguration other);
    }

    public interface IEdsSystemCalibration
    {
        double? CurrentMnFwhmKv { get; }
        double? CountRateCalibration { get; }
    }

    public class SystemConfiguration : ISemConfiguration
    {
        public SystemConfiguration(string semModel, string xRayDetectorModel, double beamVoltageKeV)
        {
            SEMModel = semModel ?? string.Empty;
            XRayDetectorModel = xRayDetectorModel ?? string.Empty;
            BeamVoltageKeV = beamVoltageKeV;
        }

        public SystemConfiguration(ISemConfiguration other)
            : this(other?.SEMModel, other?.XRayDetectorModel, other?.BeamVoltageKeV ?? 0)
        {
        }

        public string SEMModel { get; }
        public string XRayDetectorModel { get; }
        public double BeamVoltageKeV { get; }

        /// <summary>Same SEM and detector (case and surrounding blanks ignored) and the same beam voltage (within 10 V).</summary>
        public bool IsIdenticalTo(ISemConfiguration other)
        {
            return other != null
                && string.Equals(SEMModel.Trim(), (other.SEMModel ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(XRayDetectorModel.Trim(), (other.XRayDetectorModel ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                && Math.Abs(BeamVoltageKeV - other.BeamVoltageKeV) < 0.01;
        }

        public override string ToString() => $"{SEMModel} / {XRayDetectorModel} / {BeamVoltageKeV} kV";
    }

    public class SystemCalibration : IEdsSystemCalibration
    {
        public SystemCalibration(double? currentMnFwhmKv, double? countRateCalibration)
        {
            CurrentMnFwhmKv = currentMnFwhmKv;
            CountRateCalibration = countRateCalibration;
        }

        public double? CurrentMnFwhmKv { get; }
        public double? CountRateCalibration { get; }
    }

    /// <summary>A measured (or reference) spectrum; it is its own classification view.</summary>
    public class MeasuredSpectrum : ISpectrum
    {
        private readonly long[] channelCounts;

        public MeasuredSpectrum(ISemConfiguration systemConfig, double channelEnergyKeV, int zeroPeakChannelOffset,
            double? liveTime, double? realTime, double zeroPeakEnergyOffsetKv, long[] channelCounts, double mnFwhmKv)
        {
            SystemConfig = systemConfig;
            EnergyPerChannelKeV = channelEnergyKeV;
            ZeroPeakChannelOffset = zeroPeakChannelOffset;
            LiveTime = liveTime;
            RealTime = realTime;
            ZeroPeakEnergyOffsetKeV = zeroPeakEnergyOffsetKv;
            this.channelCounts = (long[])(channelCounts ?? new long[0]).Clone();
            MnFWHMKv = mnFwhmKv;
            TotalCounts = this.channelCounts.Sum();
        }

        public ISemConfiguration SystemConfig { get; }
        public IReadOnlyList<long> ChannelCounts => channelCounts;
        public double EnergyPerChannelKeV { get; }
        public int ZeroPeakChannelOffset { get; }
        public double? ZeroPeakEnergyOffsetKeV { get; }
        public double? LiveTime { get; }
        public double? RealTime { get; }
        public double? MnFWHMKv { get; }
        public double BeamKeV => SystemConfig?.BeamVoltageKeV ?? 0;
        public long TotalCounts { get; }
        public ISpectrumForClassification<long> SpectrumForClassification => this;
    }

    /// <summary>Detector resolution: FWHM at an energy from the FWHM at Mn K-alpha (Fano statistics of a silicon detector).</summary>
    public static class DetectorResolution
    {
        public const double MnKalphaKeV = 5.899;
        /// <summary>FWHM² grows by 2.3548² * Fano (0.114) * 3.76 eV per keV.</summary>
        public const double FwhmSquaredPerKeV = 2.3548 * 2.3548 * 0.114 * 0.00376;

        public static double FwhmKeV(double mnFwhmKeV, double energyKeV)
        {
            var squared = mnFwhmKeV * mnFwhmKeV + FwhmSquaredPerKeV * (energyKeV - MnKalphaKeV);
            return Math.Sqrt(Math.Max(squared, 0.0016));   // never below 40 eV
        }
    }

    public struct MineralId : IEquatable<MineralId>
    {
        public MineralId(Guid id)
        {
            AsGuid = id;
        }

        public Guid AsGuid { get; }

        public bool Equals(MineralId other) => AsGuid == other.AsGuid;
        public override bool Equals(object obj) => obj is MineralId other && Equals(other);
        public override int GetHashCode() => AsGuid.GetHashCode();
        public static bool operator ==(MineralId a, MineralId b) => a.Equals(b);
        public static bool operator !=(MineralId a, MineralId b) => !a.Equals(b);
        public override string ToString() => AsGuid.ToString();
    }

    public sealed class SolidSolutionName : IEquatable<SolidSolutionName>
    {
        public SolidSolutionName(string name)
        {
            Name = name ?? string.Empty;
        }

        public string Name { get; }

        public bool Equals(SolidSolutionName other) => other != null && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => Equals(obj as SolidSolutionName);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        public override string ToString() => Name;
    }
}

namespace Fei.Applications.NanoMineral.BasicTypes.Hardware
{
    public static class DeviceNameMangler
    {
        /// <summary>
        /// The SEM family name of a microscope name: blanks collapsed, a leading vendor ("FEI", "Thermo Scientific")
        /// and three- or four-digit model numbers dropped, e.g. "FEI Quanta 650 FEG" gives "Quanta FEG".
        /// </summary>
        public static string GetSemName(string systemName)
        {
            if (string.IsNullOrWhiteSpace(systemName))
            {
                return string.Empty;
            }

            var name = Regex.Replace(systemName.Trim(), @"^(FEI|Thermo\s+Scientific|Thermo\s+Fisher(\s+Scientific)?)\s+", "", RegexOptions.IgnoreCase);
            var words = name.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => !Regex.IsMatch(w, @"^\d{3,4}$"));
            return string.Join(" ", words);
        }
    }
}

namespace Fei.Applications.NanoMineral.BasicTypes.QemScan
{
    /// <summary>The X-ray spectrum file of a workspace: EDS metadata and appended spectra.</summary>
    public interface IXrayIO : IDisposable
    {
        long SpectraCount { get; }
        bool BatchProcessingMode { get; set; }
        ISemConfiguration SemConfiguration { get; set; }
        IEdsSystemCalibration EdsCalibration { get; set; }
        double CopperCountRate { get; set; }
        double ChannelEnergyKeV { get; set; }
        ushort ZeroPeakChannelOffset { get; set; }
        double MnFwHmKv { get; }
        bool OpenAndAppendExistingFile(string path, bool create);
        void AppendSpectra(long[] channelCounts);
        long[] ReadSpectrum(long index);
    }
}
