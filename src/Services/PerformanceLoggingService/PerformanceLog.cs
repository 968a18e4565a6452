/*
 * Times one block of work. The stopwatch starts in the constructor, and the first Dispose stops it
 * and reports the tag and elapsed time to the performance logging service from FenvazaServices, so
 * the block is meant to be wrapped in a using statement.
 */
using Fenvaza.Bruker.Services.LoggingService;
using System;
using System.Diagnostics;

namespace Fenvaza.Bruker.Services.PerformanceLoggingService
{
    public class PerformanceLog : IDisposable
    {
        /// <summary>
        /// The getter resolves the service each time it is read, and it is read only in Dispose.
        /// The service therefore has to be registered by the time the log is disposed, not when it
        /// is created.
        /// </summary>
        private IPerformanceLoggingService performanceLoggingService => FenvazaServices.Get<IPerformanceLoggingService>();
        private Stopwatch stopwatch = new Stopwatch();
        private string tag;
        private bool disposed;

        public PerformanceLog(string tag)
        {
            this.tag = tag;
            this.stopwatch.Start();
        }

        #region IDisposable Support

        /// <summary>
        /// Tidies up after you're done with a task
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        } 
        #endregion

        protected virtual void Dispose(bool disposing)
        {
            // This guard turns repeated Dispose calls into no-ops, so each log reports its time
            // once.
            if (!this.disposed)
            {
                // Only the disposing path reports a time. A call with false just marks the object
                // disposed.
                if (disposing)
                {
                    this.stopwatch.Stop();
                    performanceLoggingService.LogExplicitTimeValue(this.tag, this.stopwatch.Elapsed);
                }

                this.disposed = true;
            }
        }
    }
}
