/*
 * Builds a spectral analysis engine from the mineral reference database and uses it to turn a
 * measured point's spectrum into per-element concentrations. The constructor loads the element
 * reference spectra that match the given configuration, then calibrates and configures a template
 * engine. Each thread later gets its own engine, built from that template under a lock, so
 * Classify can run concurrently. Classify normalises the first composition the engine returns to
 * 100 and wraps each element's concentration for the measured point. A missing spectrum,
 * composition or mineral composition gives an empty list instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Fei.Applications.NanoMineral.Database;
using Fei.Applications.NanoMineral.BasicTypes;
using Fei.Applications.NanoMineral.BasicTypes.Models;
using Fei.Applications.NanoMineral.BasicTypes.XrayAnalysis;
using Fenvaza.Bruker.Common;
using QemScan.Measurement.XraySpectrumAnalysis;
using MeasuredPoint = Fei.Applications.NanoMineral.BasicTypes.Models.MeasuredPoint;

namespace Fenvaza.Bruker.Services.ClassificationService.Types
{
    public class ElementClassifier : IElementClassifier
    {
        private const uint Bromine = 35;
        private static readonly List<uint> DisabledElements = new List<uint>{Bromine};
        private readonly SpectralAnalysisEngine spectralAnalysisEngine = new SpectralAnalysisEngine();
        /// <summary>
        /// Holds one engine per thread. Passing true to the constructor keeps track of every
        /// thread's engine.
        /// </summary>
        private readonly ThreadLocal<SpectralAnalysisEngine> spectralEngineThreadLocal;

        public ElementClassifier(IMineralReferenceDbContextFactory mreDbFactory, ISemConfiguration configuration, IEdsSystemCalibration calibration)
        {
            // The factory runs lazily on a thread's first Value access, so per-thread engines are
            // only built after this constructor has finished configuring the template.
            spectralEngineThreadLocal = new ThreadLocal<SpectralAnalysisEngine>(SpectralEngineFactory, true);

            using (var mreDbContext = mreDbFactory.Connect(DbConnectMode.ReadOnly))
            {
                // The configuration filter runs in memory after AsEnumerable. ToDictionary throws
                // if two matching spectra share an atomic number.
                var stds = mreDbContext
                    .ElementReferenceSpectra.AsEnumerable()
                    .Where(ers => configuration.IsIdenticalTo(ers.SystemConfig))
                    .ToDictionary(ers => ers.AtomicNumber, ers => ers.SpectrumForClassification);
                spectralAnalysisEngine.SetReferencesForConfiguration(configuration, stds);
                // A missing calibration value becomes 0 through GetValueOrDefault.
                spectralAnalysisEngine.CalibrateElementalStandards(calibration.CurrentMnFwhmKv.GetValueOrDefault());
                // Enables every atomic number the engine has a reference for, except those in
                // DisabledElements, keyed as int.
                spectralAnalysisEngine.EnabledElements = spectralAnalysisEngine.AtomicNumbers().Except(DisabledElements).ToDictionary(z => (int)z, z => true);
                spectralAnalysisEngine.MinimumTemplateEnergyKv = 0.2;
                spectralAnalysisEngine.MinimumElementConcentrationThreshold = 0.05;
            }
        }

        public IReadOnlyList<IQuantifiedElementWrapper> Classify(IMeasuredPointWrapper measuredPointWraper)
        {
            ISpectrum spectrum = measuredPointWraper.Spectrum;
            if (spectrum == null)
            {
                return new List<IQuantifiedElementWrapper>();
            }

            var composition = GetElementalComposition(spectrum);
            if (composition == null)
            {
                return new List<IQuantifiedElementWrapper>();
            }

            // Normalisation happens before MineralComposition is read, so the concentrations that
            // are returned are the normalised ones.
            composition.NormaliseResultsTo100();
            var mineralComp = composition.MineralComposition;
            if (mineralComp == null)
            {
                return new List<IQuantifiedElementWrapper>();
            }

            var result = new List<IQuantifiedElementWrapper>();
            foreach (var data in mineralComp)
            {
                result.Add(new QuantifiedElementWrapper(
                    new QuantifiedElement(measuredPointWraper.MeasuredPoint, data.Key, data.Value.PeakRatio.Concentration)));
            }

            return result;
        }

        private QemScan.Measurement.XraySpectrumAnalysis.SpectralAnalysisEngine SpectralEngineFactory()
        {
            // Locking the template stops several threads from constructing their engines from it
            // at the same moment.
            lock (spectralAnalysisEngine)
            {
                return new QemScan.Measurement.XraySpectrumAnalysis.SpectralAnalysisEngine(spectralAnalysisEngine);
            }
        }

        /// <remarks>
        /// We clone the spectrumAnalysisEngine per thread for thread safe behaviour (CurrentLiveTimeInSeconds is a model property)
        /// </remarks>
        private Composition GetElementalComposition(ISpectrum record)
        {
            try
            {
                ISpectrumForClassification<long> classifiableEnergyChannelData = record.SpectrumForClassification;
                var allComps = spectralEngineThreadLocal.Value.AnalyseSpectrum(classifiableEnergyChannelData);
                // Only the first composition is used. The result is null when the engine returns
                // null or an empty sequence.
                return allComps?.FirstOrDefault();
            }
            catch (NotSupportedException)
            {
                // A NotSupportedException from the analysis is replaced by one whose message tells
                // the user to change the maximum energy setting.
                throw new NotSupportedException("The max energy was not set to 20 keV. Please change the max energy to 20 keV in the Esprit software to be able to acquire EDS.");
            }
            catch (Exception e)
            {
                // Any other failure is wrapped with the original as its inner exception. The
                // exception thrown in the catch above is not caught here.
                throw new Exception("Failed to get elemental classification:", e);
            }
        }

    }
}
