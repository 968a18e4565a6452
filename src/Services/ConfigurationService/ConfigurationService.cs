/*
 * Reads service settings from the appSettings of the configuration file tied to the executing
 * assembly. Any missing or unparsable value falls back to a default. Every value is fixed in the
 * constructor and exposed through a read-only property. The host list starts from built-in
 * defaults; a configured list can replace it, and an extra host can be put in front. The final
 * hosts and settings are logged once at construction.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using Fenvaza.Bruker.Services.LoggingService;
using System;
namespace Fenvaza.Bruker.Services.ConfigurationService
{
    public class ConfigurationService : IConfigurationService
    {
        public bool UseSimulatedResults { get; }

        public double MinimumGrainSizeInMicrons { get; }

        public string BrukerDetectorType { get; }

        public int XrayBatchSize { get; }

        public bool LogServiceInfoMessages { get; }

        public bool UseNewParticlesSplitterAlgorithm { get; }

        public bool UseNewGrainSegmentationAlgorithm { get; }

        public IEnumerable<string> BrukerServiceHostIPs { get; }

        public TimeSpan BrukerAcquisitionOverheadForBatch { get; }

        public TimeSpan BrukerAcquisitionOverheadPerXrayLocation { get; }

        public ConfigurationService()
        {
            // This must run before any Read call. Passing the assembly's location opens the
            // configuration file for that assembly, not the host process's file.
            _dllConfig = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);

            BrukerDetectorType = Read("BrukerDetectorType");

            // Values below 1 are raised to 1, so a setting of 0 or -5 gives 1. A missing or
            // non-numeric value gives 1500.
            XrayBatchSize = Math.Max(1,ReadInt("BrukerXrayBatchSize", 1500));
            UseSimulatedResults = ReadBool("UseSimulatedResults");
            // double.TryParse uses the current culture here, so the decimal separator that gets
            // accepted depends on the machine's locale.
            MinimumGrainSizeInMicrons = ReadDouble("MinimumGrainSizeInMicrons", 3.0);
            LogServiceInfoMessages = ReadBool("LogServiceInfoMessages");
            UseNewParticlesSplitterAlgorithm = ReadBool("UseNewParticlesSplitterAlgorithm");
            UseNewGrainSegmentationAlgorithm = ReadBool("UseNewGrainSegmentationAlgorithm");

            // These defaults are used only when BrukerServiceHostIPs is absent.
            var serviceHostIPs = new List<string>()
            {
                "192.168.0.2",
                "192.168.0.3",
                "192.168.0.4"
            };
            var hostIPs = Read("BrukerServiceHostIPs");
            if (hostIPs != null)
            {
                // The split does not trim entries, so "a, b" gives " b" as the second host. An
                // empty setting gives one empty entry.
                serviceHostIPs = new List<string>(hostIPs.Split(','));
            }
            var otherIP = Read("OtherBrukerHostIP");
            if (otherIP != null)
            {
                // Insert(0, …) puts this host first in the list that ConnectionService walks when
                // it builds its connection points.
                serviceHostIPs.Insert(0,otherIP);
            }
            BrukerServiceHostIPs = serviceHostIPs;

            // This is read as whole seconds with a default of 1 second. The per-location overhead
            // below accepts fractions and defaults to 0.001 s, which is 1 ms.
            BrukerAcquisitionOverheadForBatch = TimeSpan.FromSeconds(ReadInt("BrukerAcquisitionOverheadForBatch", 1));
            BrukerAcquisitionOverheadPerXrayLocation = TimeSpan.FromSeconds(ReadDouble("BrukerAcquisitionOverheadPerXrayLocation", 0.001));


            // Produces one log line per host, in final list order.
            string serviceEndpoints = "Connection points for Bruker Service:\n";
            foreach(var endpoint in serviceHostIPs)
            {
                serviceEndpoints += endpoint + "\n";
            }
            LoggingService.Log.Info(serviceEndpoints);

            Log.Info($"Bruker configuration listed below:\n\n" +
                             $"BrukerDetectorType -> {BrukerDetectorType}\n" +
                             $"XrayBatchSize -> {XrayBatchSize}\n" +
                             $"UseSimulatedResults -> {UseSimulatedResults}\n" +
                             $"MinimumGrainSizeInMicrons -> {MinimumGrainSizeInMicrons}\n" +
                             $"LogServiceInfoMessages -> {LogServiceInfoMessages}\n" +
                             $"UseNewParticlesSplitterAlgorithm -> {UseNewParticlesSplitterAlgorithm}\n" +
                             $"UseNewGrainSegmentationAlgorithm -> {UseNewGrainSegmentationAlgorithm}\n" +
                             $"BrukerAcquisitionOverheadForBatch -> {BrukerAcquisitionOverheadForBatch}\n" +
                             $"BrukerAcquisitionOverheadPerXrayLocation-> {BrukerAcquisitionOverheadPerXrayLocation}");
        }

        private readonly Configuration _dllConfig;

        /// <summary>
        /// Read an key from the locally saved configuration file.
        /// If none exists with specified key returns null.
        /// </summary>
        /// <param name="key">Key to get value of.</param>
        /// <returns>Value of the key</returns>
        private string Read(string key)
        {
            KeyValueConfigurationElement setting = _dllConfig.AppSettings.Settings[key];
            if (setting == null)
                return null;
            return setting.Value;
        }

        private int ReadInt(string key, int defaultValue)
        {
            int result;
            // Read returns null for a missing key. int.TryParse fails on null, so a missing key
            // and an unparsable value both give defaultValue.
            if (int.TryParse(Read(key), out result))
            {
                return result;
            }

            return defaultValue;
        }

        private double ReadDouble(string key, double defaultValue)
        {
            double result;
            if (double.TryParse(Read(key), out result))
            {
                return result;
            }

            return defaultValue;
        }

        private bool ReadBool(string key, bool defaultValue = false)
        {
            bool result;
            // bool.TryParse accepts only "true" or "false", in any letter case. A value such as
            // "1" or "yes" falls back to defaultValue, which is false unless the caller passes
            // another.
            if (bool.TryParse(Read(key), out result))
            {
                return result;
            }

            return defaultValue;
        }
    }
}
