/*
 * Contract for timing logs by tag, or recording an elapsed time given outright.
 */
using System;

namespace Fenvaza.Bruker.Services.PerformanceLoggingService
{
    public interface IPerformanceLoggingService
    {
        PerformanceLog Log(string tag);
        void LogExplicitTimeValue(string tag, TimeSpan elapsedTimeSpan);
    }
}
