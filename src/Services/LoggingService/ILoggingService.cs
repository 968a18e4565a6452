/*
 * Logging contract with info, warning, error and timing entries, each tagged with an originator.
 */
using System;

namespace Fenvaza.Bruker.Services.LoggingService
{
    public interface ILoggingService
    {
        void LogInfo(string message, string originator);
        void LogWarning(string message, Exception exception, string originator);
        void LogError(string logMessage, Exception exception, string originator);
        void LogPerformance(string message, TimeSpan elapsedTimeSpan, string originator = null);
    }
}
