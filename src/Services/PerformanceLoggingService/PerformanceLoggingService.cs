/*
 * Hands out PerformanceLog objects for tags and forwards explicit durations to the
 * ILoggingService, which it resolves through FenvazaServices on every use.
 */
using Fenvaza.Bruker.Services.LoggingService;
using System;

namespace Fenvaza.Bruker.Services.PerformanceLoggingService
{
    /// <summary>
    /// Provides logging for performance information
    /// </summary>
    public class PerformanceLoggingService : IPerformanceLoggingService
    {
        private static ILoggingService LoggingService => FenvazaServices.Get<ILoggingService>();

        public PerformanceLoggingService()
        {
            // Logging through Log here needs an ILoggingService already available from
            // FenvazaServices when this constructor runs.
            Fenvaza.Bruker.Services.LoggingService.Log.Info("PerformanceLoggingService initialized");
        }

        public PerformanceLog Log(string tag)
        {
            return new PerformanceLog(tag);
        }

        public void LogExplicitTimeValue(string tag, TimeSpan elapsedTimeSpan)
        {
            // Any failure while recording is caught and logged as an error, so callers never see
            // it.
            try
            {
                LoggingService.LogPerformance(tag, elapsedTimeSpan);
            }
            catch (Exception ex)
            {
                Fenvaza.Bruker.Services.LoggingService.Log.Error("Error trying to log performance data. tag: " + tag, ex);
            }
        }

        private string FormatTimeResult(TimeSpan span)
        {
            // Hundredths are truncated, not rounded: 1 h 2 min 3.456 s gives 01:02:03.45.
            return span.ToString(@"hh\:mm\:ss\.ff");
        }
    }
}
