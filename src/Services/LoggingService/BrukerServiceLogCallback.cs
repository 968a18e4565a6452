using BrukerService.Interface;
using Fenvaza.Bruker.Services.ConfigurationService;
using System;
using System.Linq;

namespace Fenvaza.Bruker.Services.LoggingService
{
    /// <summary>
    /// A log callback for the bruker service<br/>
    /// It handles callbacks directly from the service
    /// </summary>
    [System.ServiceModel.CallbackBehavior(UseSynchronizationContext = false)]
    public class BrukerServiceLogCallback : BrukerService.Interface.ILogCallback
    {
        /// <summary>
        /// Resolved on every access, so a configuration change takes effect on the next callback.
        /// Callbacks run without the caller's synchronization context, so they may arrive on any
        /// thread.
        /// </summary>
        private IConfigurationService configurationService => FenvazaServices.Get<IConfigurationService>();

        /// <summary>
        /// Handles the information provided from services back from the bruker service
        /// </summary>
        /// <param name="message">The message provided</param>
        /// <param name="originator">The originator of the message</param>
        public void OnInfo(string message, string originator)
        {
            // Only info messages are gated by configuration; warnings and errors are always
            // logged.
            if (configurationService.LogServiceInfoMessages)
                Log.Info(message, originator);
        }

        /// <summary>
        /// Handles the warnings provided from services back from the bruker service
        /// </summary>
        /// <param name="message">The message provided</param>
        /// <param name="exception">The exception provided</param>
        /// <param name="originator">The originator of the message</param>
        public void OnWarn(string message, Exception exception, string originator)
        {
            Log.Warn(message, exception, originator);
        }

        /// <summary>
        /// Handles the errors provided from services back from the bruker service
        /// </summary>
        /// <param name="message">The message provided</param>
        /// <param name="exception">The exception provided</param>
        /// <param name="originator">The originator of the message</param>
        public void OnError(string message, Exception exception, string originator)
        {
            Log.Error(message, exception, originator);
        }

        /// <summary>
        /// Logs a cancellation request check from the bruker service
        /// </summary>
        public void IsCancellationRequested()
        {
            // This callback returns nothing to the service; it only records that the check
            // happened.
            Log.Info("IsCancellationRequested");
        }
    }
}
