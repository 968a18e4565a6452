// Stand-in for the host application's plug-in API (Fenvaza.Interface): the plug-in entry point, about,
// health check, application logger and exceptions, as the Fenvaza.Bruker plug-in implements and calls them.
using System;
using Fenvaza.Interface.About;
using Fenvaza.Interface.Dataset;
using Fenvaza.Interface.HealthCheck;

namespace Fenvaza.Interface
{
    public interface IFenvaza : IDisposable
    {
        bool IsQueuingSupported { get; }
        bool HasDatasetParameters { get; }
        bool IsDatasetCloningSupported { get; }
        IDataset CreateDataset(string workspace);
        IDataset CreateDataset(Guid templateDatasetId, string workspace);
        IDataset GetDataset(Guid datasetId, string workspace);
        IHealthCheck HealthCheck { get; }
        IAbout About { get; }
    }
}

namespace Fenvaza.Interface.About
{
    public interface IAbout
    {
        Guid Id { get; }
        Version FenvazaVersion { get; }
        Version ApplicationVersion { get; }
        string FenvazaName { get; }
        string ApplicationName { get; }
        string[] DetectorModels { get; }
    }
}

namespace Fenvaza.Interface.HealthCheck
{
    public enum HealthStatus
    {
        Healthy,
        Unhealthy
    }

    public interface IHealthCheck
    {
        HealthStatus Status { get; }
        event EventHandler StatusChanged;
        string Hint { get; }
        event EventHandler HintChanged;
    }
}

namespace Fenvaza.Interface.ApplicationLogger
{
    public interface IApplicationLogger
    {
        void LogInfo(string message, string originator);
        void LogWarn(string message, Exception exception, string originator);
        void LogError(string message, Exception exception, string originator);
        void LogPerformance(string message, TimeSpan elapsed, string originator);
    }
}

namespace Fenvaza.Interface.Exceptions
{
    public class FenvazaException : Exception
    {
        public FenvazaException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>An acquisition failure with a suggestion for the user.</summary>
    public class FenvazaAcquisitionException : FenvazaException
    {
        public FenvazaAcquisitionException(string message, string suggestion, Exception innerException)
            : base(message, innerException)
        {
            Suggestion = suggestion;
        }

        public string Suggestion { get; }
    }
}
