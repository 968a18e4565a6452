// Stand-in for the QemScan spectral analysis engine: element concentrations of a spectrum from the element
// reference spectra of a SEM configuration (net peak intensities over the references' intensities, normalised).
using System;
using System.Collections.Generic;
using System.Linq;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.XrayAnalysis;
using Nano.Utils.Common.QSUtils;

namespace QemScan.Measurement.XraySpectrumAnalysis
{
    /// <summary>
    /// Per enabled reference element: a Gaussian template at its main line (QSPeriodicTable) with the detector resolution
    /// at that energy; the spectrum's continuum is removed (SNIP) and the net spectrum fitted with the templates
    /// (non-negative least squares, so overlapping lines are shared out). Each element's fitted intensity per live time,
    /// divided by its reference's intensity per live time, is its k-ratio; the concentrations are the k-ratios normalised
    /// to 1, without those below <see cref="MinimumElementConcentrationThreshold"/>. Not thread safe: copy it per thread.
    /// </summary>
    public class SpectralAnalysisEngine
    {
        private const double DefaultMnFwhmKv = 0.13;
        private const double TemplateHalfWidthInSigmas = 3.5;

        private Dictionary<int, ISpectrumForClassification<long>> references = new Dictionary<int, ISpectrumForClassification<long>>();
        private Dictionary<int, double> referenceIntensities = new Dictionary<int, double>();
        private string fitKey;
        private FitSetup fit;

        public SpectralAnalysisEngine()
        {
        }

        public SpectralAnalysisEngine(SpectralAnalysisEngine other)
        {
            Configuration = other.Configuration;
            MnFwhmKv = other.MnFwhmKv;
            references = other.references;                      // replaced, never changed in place
            referenceIntensities = other.referenceIntensities;
            EnabledElements = other.EnabledElements == null ? null : new Dictionary<int, bool>(other.EnabledElements);
            MinimumTemplateEnergyKv = other.MinimumTemplateEnergyKv;
            MinimumElementConcentrationThreshold = other.MinimumElementConcentrationThreshold;
        }

        public ISemConfiguration Configuration { get; private set; }
        /// <summary>Detector resolution at Mn K-alpha for spectra that do not give theirs.</summary>
        public double MnFwhmKv { get; private set; }
        /// <summary>Atomic number to enabled; null enables every reference element.</summary>
        public Dictionary<int, bool> EnabledElements { get; set; }
        public double MinimumTemplateEnergyKv { get; set; }
        /// <summary>Smallest concentration (fraction of the total, 0..1) reported.</summary>
        public double MinimumElementConcentrationThreshold { get; set; }

        /// <summary>Takes the element references (atomic number to reference spectrum) of a configuration.</summary>
        public void SetReferencesForConfiguration<TKey, TSpectrum>(ISemConfiguration configuration, IDictionary<TKey, TSpectrum> elementReferences)
            where TSpectrum : ISpectrumForClassification<long>
        {
            Configuration = configuration;
            references = elementReferences
                .Where(r => r.Value != null)
                .ToDictionary(r => Convert.ToInt32(r.Key), r => (ISpectrumForClassification<long>)r.Value);
            referenceIntensities = MeasureReferences();
            fitKey = null;
        }

        /// <summary>Sets the current detector resolution (FWHM at Mn K-alpha) and measures the references with it.</summary>
        public void CalibrateElementalStandards(double mnFwhmKv)
        {
            MnFwhmKv = mnFwhmKv;
            referenceIntensities = MeasureReferences();
            fitKey = null;
        }

        public IEnumerable<uint> AtomicNumbers() => references.Keys.OrderBy(z => z).Select(z => (uint)z).ToList();

        /// <summary>The composition of the spectrum (one; empty when no element is found).</summary>
        public IList<Composition> AnalyseSpectrum(ISpectrumForClassification<long> spectrum)
        {
            if (spectrum == null)
            {
                throw new ArgumentNullException(nameof(spectrum));
            }

            var elements = references.Keys
                .Where(z => EnabledElements == null || (EnabledElements.TryGetValue(z, out var on) && on))
                .Where(z => referenceIntensities.TryGetValue(z, out var r) && r > 0)
                .OrderBy(z => z)
                .ToList();
            var liveTime = spectrum.LiveTime.GetValueOrDefault() > 0 ? spectrum.LiveTime.Value : 1.0;
            var intensities = FitIntensities(spectrum, elements, FwhmOf(spectrum));

            var found = intensities
                .Select(i => new ElementData(i.Key, new PeakRatio(i.Value, i.Value / liveTime / referenceIntensities[i.Key])))
                .Where(e => e.PeakRatio.KRatio > 0)
                .ToList();
            var total = found.Sum(e => e.PeakRatio.KRatio);
            var composition = new Composition(found.Where(e => e.PeakRatio.KRatio / total >= MinimumElementConcentrationThreshold));
            composition.NormaliseResultsTo100();
            return new List<Composition> { composition };
        }

        private double FwhmOf(ISpectrumForClassification<long> spectrum)
        {
            return spectrum.MnFWHMKv.GetValueOrDefault() > 0 ? spectrum.MnFWHMKv.Value
                : MnFwhmKv > 0 ? MnFwhmKv : DefaultMnFwhmKv;
        }

        /// <summary>Each reference's intensity of its own line per live time.</summary>
        private Dictionary<int, double> MeasureReferences()
        {
            var result = new Dictionary<int, double>();
            foreach (var reference in references)
            {
                var intensity = FitIntensities(reference.Value, new List<int> { reference.Key }, FwhmOf(reference.Value), cache: false);
                var liveTime = reference.Value.LiveTime.GetValueOrDefault() > 0 ? reference.Value.LiveTime.Value : 1.0;
                result[reference.Key] = intensity.TryGetValue(reference.Key, out var value) ? value / liveTime : 0;
            }

            return result;
        }

        /// <summary>Fitted net counts (peak areas) of the elements whose line lies in the spectrum.</summary>
        private Dictionary<int, double> FitIntensities(ISpectrumForClassification<long> spectrum, List<int> elements, double mnFwhmKv, bool cache = true)
        {
            var counts = spectrum.ChannelCounts;
            var key = $"{counts.Count}|{spectrum.EnergyPerChannelKeV}|{spectrum.ZeroPeakChannelOffset}|{mnFwhmKv}|{MinimumTemplateEnergyKv}|{string.Join(",", elements)}";
            var setup = cache && key == fitKey ? fit : new FitSetup(counts.Count, spectrum.EnergyPerChannelKeV, spectrum.ZeroPeakChannelOffset, mnFwhmKv, elements, MinimumTemplateEnergyKv);
            if (cache)
            {
                fitKey = key;
                fit = setup;
            }

            var net = NetCounts(counts, setup.BackgroundIterations);
            return setup.Fit(net);
        }

        /// <summary>Counts minus the continuum (SNIP on the smoothed log-log-square-root counts).</summary>
        private static double[] NetCounts(IReadOnlyList<long> counts, int iterations)
        {
            var n = counts.Count;
            var v = new double[n];
            for (var i = 0; i < n; i++)
            {
                double sum = 0;
                int used = 0;
                for (var j = Math.Max(0, i - 2); j <= Math.Min(n - 1, i + 2); j++, used++)
                {
                    sum += Math.Max(0, counts[j]);
                }

                v[i] = Math.Log(Math.Log(Math.Sqrt(sum / used + 1) + 1) + 1);
            }

            var w = (double[])v.Clone();
            for (var p = 1; p <= iterations; p++)
            {
                for (var i = p; i < n - p; i++)
                {
                    w[i] = Math.Min(v[i], (v[i - p] + v[i + p]) / 2);
                }

                Array.Copy(w, v, n);
            }

            var net = new double[n];
            for (var i = 0; i < n; i++)
            {
                var background = Math.Pow(Math.Exp(Math.Exp(v[i]) - 1) - 1, 2) - 1;
                net[i] = counts[i] - Math.Max(0, background);
            }

            return net;
        }

        /// <summary>Templates of the elements for one channel calibration, with their overlaps (Gram matrix).</summary>
        private sealed class FitSetup
        {
            private readonly List<int> elements = new List<int>();
            private readonly List<int> starts = new List<int>();
            private readonly List<double[]> templates = new List<double[]>();
            private readonly double[,] gram;

            public FitSetup(int channels, double channelEnergyKeV, int zeroChannel, double mnFwhmKv, List<int> candidates, double minimumEnergyKv)
            {
                BackgroundIterations = channelEnergyKeV > 0
                    ? Math.Max(4, (int)Math.Ceiling(1.5 * DetectorResolution.FwhmKeV(mnFwhmKv, DetectorResolution.MnKalphaKeV) / channelEnergyKeV))
                    : 4;
                foreach (var z in candidates)
                {
                    var energy = QSPeriodicTable.GetElement(z)?.MainLineEnergyKeV ?? 0;
                    if (channelEnergyKeV <= 0 || energy <= 0 || energy < minimumEnergyKv)
                    {
                        continue;
                    }

                    var sigma = DetectorResolution.FwhmKeV(mnFwhmKv, energy) / 2.3548;
                    var first = Math.Max(0, (int)Math.Floor((energy - TemplateHalfWidthInSigmas * sigma) / channelEnergyKeV) + zeroChannel);
                    var last = Math.Min(channels - 1, (int)Math.Ceiling((energy + TemplateHalfWidthInSigmas * sigma) / channelEnergyKeV) + zeroChannel);
                    var centre = energy / channelEnergyKeV + zeroChannel;
                    if (centre < 0 || centre > channels - 1 || last <= first)
                    {
                        continue;
                    }

                    var template = new double[last - first + 1];
                    for (var ch = first; ch <= last; ch++)
                    {
                        var e = (ch - zeroChannel) * channelEnergyKeV;
                        template[ch - first] = Math.Exp(-0.5 * Math.Pow((e - energy) / sigma, 2));
                    }

                    var area = template.Sum();
                    elements.Add(z);
                    starts.Add(first);
                    templates.Add(template.Select(t => t / area).ToArray());
                }

                gram = new double[elements.Count, elements.Count];
                for (var a = 0; a < elements.Count; a++)
                {
                    for (var b = a; b < elements.Count; b++)
                    {
                        double sum = 0;
                        var from = Math.Max(starts[a], starts[b]);
                        var to = Math.Min(starts[a] + templates[a].Length, starts[b] + templates[b].Length);
                        for (var ch = from; ch < to; ch++)
                        {
                            sum += templates[a][ch - starts[a]] * templates[b][ch - starts[b]];
                        }

                        gram[a, b] = gram[b, a] = sum;
                    }
                }
            }

            public int BackgroundIterations { get; }

            /// <summary>Non-negative peak areas minimising the squared residual (coordinate descent).</summary>
            public Dictionary<int, double> Fit(double[] net)
            {
                var count = elements.Count;
                var projections = new double[count];
                for (var a = 0; a < count; a++)
                {
                    for (var i = 0; i < templates[a].Length; i++)
                    {
                        projections[a] += templates[a][i] * net[starts[a] + i];
                    }
                }

                var areas = new double[count];
                for (var sweep = 0; sweep < 500; sweep++)
                {
                    double change = 0, largest = 0;
                    for (var a = 0; a < count; a++)
                    {
                        var rest = projections[a];
                        for (var b = 0; b < count; b++)
                        {
                            if (b != a)
                            {
                                rest -= gram[a, b] * areas[b];
                            }
                        }

                        var area = Math.Max(0, rest / gram[a, a]);
                        change = Math.Max(change, Math.Abs(area - areas[a]));
                        largest = Math.Max(largest, area);
                        areas[a] = area;
                    }

                    if (change <= 1e-6 * Math.Max(1, largest))
                    {
                        break;
                    }
                }

                var result = new Dictionary<int, double>();
                for (var a = 0; a < count; a++)
                {
                    result[elements[a]] = areas[a];
                }

                return result;
            }
        }
    }
}
