using System;

namespace Fenvaza.Bruker.Services.LoggingService
{
    /// <summary>
    /// A log for "logging" messages obtained a callback obtained from communication through the bruker service
    /// </summary>
    public class LoggingService : ILoggingService
    {
        /// <summary>
        /// May be null; every method guards with ?., so without a logger all entries are silently
        /// dropped.
        /// </summary>
        private Fenvaza.Interface.ApplicationLogger.IApplicationLogger applicationLogger;

        /// <summary>
        /// Constructs a logging service with an optional IApplicationLogger.
        /// </summary>
        public LoggingService(Fenvaza.Interface.ApplicationLogger.IApplicationLogger applicationLogger = null)
        {
            this.applicationLogger = applicationLogger;
        }

        /// <summary>
        /// Grants methods to log entries for given Informations
        /// </summary>
        /// <param name="message">The message to store</param>
        /// <param name="originator">The originator of the message</param>
        public void LogInfo(string message, string originator = null)
        {
            // Only a null originator is replaced by "Fenvaza.Bruker"; any other value, including
            // an empty one, is passed through unchanged. The same default applies to every method
            // below.
            applicationLogger?.LogInfo(message, originator ?? "Fenvaza.Bruker");
        }

        /// <summary>
        /// Grants methods to log entries for given warnings
        /// </summary>
        /// <param name="message">The message to store</param>
        /// <param name="originator">The originator of the message</param>
        public void LogWarning(string message, System.Exception exception, string originator = null)
        {
            applicationLogger?.LogWarn(message, exception, originator ?? "Fenvaza.Bruker");
        }

        /// <summary>
        /// Grants methods to log entries for given errors
        /// </summary>
        /// <param name="message">The message to store</param>
        /// <param name="exception">The exception given</param>
        /// <param name="originator">The originator of the message</param>
        public void LogError(string logMessage, System.Exception exception, string originator = null)
        {
            applicationLogger?.LogError(logMessage, exception, originator ?? "Fenvaza.Bruker");
        }

        /// <summary>
        /// Measures performance logs for given services being performed.
        /// </summary>
        /// <param name="message">The message to store</param>
        /// <param name="elapsedTimeSpan">Recurring timespan during logging</param>
        /// <param name="originator">The service originator</param>
        public void LogPerformance(string message, TimeSpan elapsedTimeSpan, string originator = null)
        {
            // The elapsed time is forwarded as given, with no formatting or rounding.
            applicationLogger?.LogPerformance(message, elapsedTimeSpan, originator ?? "Fenvaza.Bruker");
        }
    }
}
