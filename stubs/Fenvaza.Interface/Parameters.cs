// Stand-in for the host application's plug-in API (Fenvaza.Interface): the dataset parameters
// the Fenvaza.Bruker plug-in offers to the host.
using System;
using System.Collections.Generic;

namespace Fenvaza.Interface.Dataset.Parameters
{
    public interface IDataSetParameter
    {
        bool IsAvailable { get; }
        event EventHandler IsAvailableChanged;
        bool IsValid { get; }
        event EventHandler IsValidChanged;
        string IsValidHint { get; }
        event EventHandler IsValidHintChanged;
    }

    /// <summary>A parameter holding one value.</summary>
    public interface IDataSetParameter<T> : IDataSetParameter
    {
        T Value { get; set; }
    }

    public interface IDwellTime : IDataSetParameter<double> { }
    public interface IXRaySpacing : IDataSetParameter<double> { }
    public interface IGrainSize : IDataSetParameter<double> { }
    public interface IBseThreshold : IDataSetParameter<double> { }
    public interface ITileImageHFW : IDataSetParameter<double> { }
    public interface IBseHighVoltage : IDataSetParameter<double> { }
    public interface IBseDwellTime : IDataSetParameter<double> { }
    public interface IExternalDatasetId : IDataSetParameter<Guid> { }
    public interface ISystemType : IDataSetParameter<string> { }
    public interface IProcessingRecipe : IDataSetParameter<string> { }

    public interface IAcquisitionMode : IDataSetParameter<string>
    {
        IList<string> GetAvailableAcquisitionModes();
    }

    public interface IElements : IDataSetParameter
    {
        List<string> GetElements();
        void SetElements(List<string> elements);
    }

    public interface IDataSetParameters
    {
        IDwellTime DwellTime { get; }
        IElements Elements { get; }
        IAcquisitionMode AcquisitionMode { get; }
        IXRaySpacing XRaySpacing { get; }
        IGrainSize GrainSize { get; }
        IBseThreshold BseThreshold { get; }
        ITileImageHFW TileImageHfw { get; }
        IExternalDatasetId ExternalDatasetId { get; }
        IBseHighVoltage BseHighVoltage { get; }
        IBseDwellTime BseDwellTime { get; }
        ISystemType SystemType { get; }
        IProcessingRecipe ProcessingRecipe { get; }
        bool IsValid { get; }
        List<string> ValidationErrors { get; }
        event EventHandler ParametersAreValidChanged;
        void CopyFrom(IDataSetParameters datasetParameters);
    }
}
