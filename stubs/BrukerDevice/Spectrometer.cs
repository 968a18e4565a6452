// Stand-in for the Bruker EDS detector: the sample (element weight fractions), the main line energies of the common
// elements, and spectra computed from the sample, the live time and Poisson noise.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrukerService.Interface.Types;

namespace BrukerDevice
{
    /// <summary>Atomic number and main X-ray line (K-alpha, or L-alpha for heavy elements) of an element.</summary>
    public sealed class ElementLine
    {
        public string Symbol { get; }
        public int AtomicNumber { get; }
        public string Line { get; }
        public double EnergyKeV { get; }

        private ElementLine(string symbol, int atomicNumber, string line, double energyKeV)
        {
            Symbol = symbol;
            AtomicNumber = atomicNumber;
            Line = line;
            EnergyKeV = energyKeV;
        }

        private static readonly Dictionary<string, ElementLine> Table =
            ("C 6 Ka 0.277|N 7 Ka 0.392|O 8 Ka 0.525|F 9 Ka 0.677|Na 11 Ka 1.041|Mg 12 Ka 1.254|Al 13 Ka 1.487|" +
             "Si 14 Ka 1.740|P 15 Ka 2.013|S 16 Ka 2.307|Cl 17 Ka 2.622|K 19 Ka 3.314|Ca 20 Ka 3.692|Ti 22 Ka 4.511|" +
             "V 23 Ka 4.952|Cr 24 Ka 5.415|Mn 25 Ka 5.899|Fe 26 Ka 6.404|Co 27 Ka 6.930|Ni 28 Ka 7.478|Cu 29 Ka 8.048|" +
             "Zn 30 Ka 8.639|As 33 Ka 10.544|Sr 38 La 1.806|Zr 40 La 2.042|Mo 42 La 2.293|Ag 47 La 2.984|" +
             "Sn 50 La 3.444|Ba 56 La 4.466|Ce 58 La 4.840|W 74 La 8.398|Au 79 La 9.713|Pb 82 La 10.551")
            .Split('|').Select(e => e.Split(' '))
            .Select(f => new ElementLine(f[0], int.Parse(f[1]), f[2], double.Parse(f[3], CultureInfo.InvariantCulture)))
            .ToDictionary(e => e.Symbol, StringComparer.OrdinalIgnoreCase);

        /// <summary>The line of <paramref name="symbol"/> (case-insensitive); ArgumentException for an element not in the table.</summary>
        public static ElementLine Get(string symbol)
        {
            if (symbol == null || !Table.TryGetValue(symbol.Trim(), out var line))
                throw new ArgumentException($"Element '{symbol}' is not in the device's line table ({string.Join(" ", Table.Keys)})");
            return line;
        }
    }

    /// <summary>The sample under the beam: elements with weight fractions, parsed from e.g. "Si=0.47,O=0.53".</summary>
    public sealed class SampleComposition
    {
        public IReadOnlyDictionary<ElementLine, double> WeightFractions { get; }

        public SampleComposition(string text)
        {
            var fractions = new Dictionary<ElementLine, double>();
            foreach (var part in (text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = part.Split('=');
                if (pair.Length != 2 || !double.TryParse(pair[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var fraction)
                    || fraction <= 0 || double.IsInfinity(fraction))
                    throw new ArgumentException($"Bad sample component '{part}': expected Symbol=weight fraction, e.g. Si=0.47");
                var line = ElementLine.Get(pair[0]);
                fractions[line] = (fractions.TryGetValue(line, out var before) ? before : 0) + fraction;
            }
            if (fractions.Count == 0)
                throw new ArgumentException("The sample composition names no element, e.g. Si=0.47,O=0.53");
            var sum = fractions.Values.Sum();
            WeightFractions = fractions.ToDictionary(f => f.Key, f => f.Value / sum);
        }

        /// <summary>Mean atomic number, weighted by mass.</summary>
        public double MeanAtomicNumber => WeightFractions.Sum(f => f.Key.AtomicNumber * f.Value);

        public override string ToString() =>
            string.Join(",", WeightFractions.Select(f => f.Key.Symbol + "=" + f.Value.ToString("0.####", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// The spectrometer: 2048 channels of 10 eV, zero energy at channel 48 (the header says ChannelOffset 0),
    /// each element's main line as a Gaussian of detector resolution, on a continuum background;
    /// counts in proportion to the live time, with Poisson noise.
    /// </summary>
    public sealed class Spectrometer
    {
        public const int Channels = 2048;
        public const double ChannelEnergyKeV = 0.01;
        public const int ZeroChannel = 48;
        public const double BeamKeV = 20;
        public const uint MaxEnergyKeV = 20;
        public const double InputCountRate = 100000;          // counts per second of live time
        public const double DeadTimeSeconds = 1e-6;           // per count; real time = live time * exp(rate * dead time)
        public const double BackgroundFraction = 0.15;
        public const double MnFWHMKeV = 0.125;                // resolution at Mn K-alpha
        public const double SigmaLin = 0.114 * 0.00376;       // Fano factor * energy per electron-hole pair (keV)
        public static readonly double SigmaAbs = Math.Pow(MnFWHMKeV / 2.3548, 2) - SigmaLin * 5.899;
        public static readonly double RealPerLiveTime = Math.Exp(InputCountRate * DeadTimeSeconds);

        private readonly double[] shape = new double[Channels];   // expected fraction of all counts per channel

        public SampleComposition Sample { get; }

        public Spectrometer(SampleComposition sample)
        {
            Sample = sample;
            var background = new double[Channels];
            for (var ch = 0; ch < Channels; ch++)
            {
                var e = Energy(ch);
                // Kramers' continuum, damped at low energy by the detector window
                background[ch] = e <= 0 || e >= BeamKeV ? 0 : (BeamKeV - e) / e * e * e / (e * e + 0.25);
            }
            AddNormalised(background, BackgroundFraction);
            // Each element adds only its one main line here, whereas a real detector's spectrum
            // also shows further lines of the element, such as K-beta, and escape and sum peaks.
            foreach (var fraction in sample.WeightFractions)
            {
                var peak = new double[Channels];
                var sigma = Math.Sqrt(SigmaAbs + SigmaLin * fraction.Key.EnergyKeV);
                for (var ch = 0; ch < Channels; ch++)
                    peak[ch] = Math.Exp(-0.5 * Math.Pow((Energy(ch) - fraction.Key.EnergyKeV) / sigma, 2));
                AddNormalised(peak, (1 - BackgroundFraction) * fraction.Value);
            }
        }

        public static double Energy(int channel) => (channel - ZeroChannel) * ChannelEnergyKeV;

        /// <summary>A spectrum of <paramref name="liveTimeMs"/> ms live time, with the header as the detector reports it.</summary>
        public XRaySpectrum Measure(int liveTimeMs, Random random)
        {
            // The count rate is fixed at InputCountRate whatever the sample, whereas a real
            // detector's rate changes with the beam current and the sample.
            var total = InputCountRate * Math.Max(0, liveTimeMs) / 1000.0;
            return new XRaySpectrum
            {
                ChannelData = shape.Select(s => Poisson(total * s, random)).ToArray(),
                ChannelOffset = 0,
                ChannelEnergyKeV = ChannelEnergyKeV,
                CalibrationAbs = -ZeroChannel * ChannelEnergyKeV,
                CalibrationLin = ChannelEnergyKeV,
                SigmaAbs = SigmaAbs,
                SigmaLin = SigmaLin,
                MnFWHMKeV = MnFWHMKeV,
                LifeTime = liveTimeMs,
                RealTime = (int)Math.Round(liveTimeMs * RealPerLiveTime)
            };
        }

        private void AddNormalised(double[] counts, double weight)
        {
            var sum = counts.Sum();
            for (var ch = 0; ch < Channels && sum > 0; ch++)
                shape[ch] += weight * counts[ch] / sum;
        }

        private static int Poisson(double mean, Random random)
        {
            if (mean <= 0)
                return 0;
            if (mean < 30)
            {
                // Knuth: multiply uniforms until the product drops below exp(-mean)
                var limit = Math.Exp(-mean);
                var k = 0;
                for (var p = random.NextDouble(); p > limit; p *= random.NextDouble())
                    k++;
                return k;
            }
            // Large means: normal approximation (Box-Muller)
            var z = Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
            return (int)Math.Max(0, Math.Min(int.MaxValue, Math.Round(mean + Math.Sqrt(mean) * z)));
        }
    }
}
