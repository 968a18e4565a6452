// Stand-in for the host application's plug-in API (Fenvaza.Interface): datasets, acquisition reporter and results,
// as the Fenvaza.Bruker plug-in implements and calls them.
using System;
using System.Collections.Generic;
using System.Drawing;
using Fenvaza.Interface.Dataset.AcquisitionReporter;
using Fenvaza.Interface.Dataset.Parameters;
using Fenvaza.Interface.Dataset.Results;

namespace Fenvaza.Interface.Dataset
{
    public enum SetupState
    {
        NoAcquisitions
    }

    public interface ISetupResults
    {
    }

    public interface IDataset
    {
        Guid Id { get; }
        SetupState State { get; }
        bool CanSetup { get; }
        string SetupHint { get; }
        bool CanAcquire { get; }
        string CanAcquireHint { get; }
        event EventHandler StateChanged;
        event EventHandler CanSetupChanged;
        event EventHandler SetupHintChanged;
        event EventHandler CanAcquireChanged;
        event EventHandler CanAcquireHintChanged;
        IAcquisitionReporter AcquisitionReporter { get; }
        IResults Results { get; }
        IDataSetParameters Parameters { get; }
        void Reset();
        void Stop();
        ISetupResults Setup();
        void StartBatchAcquisition();
        void StopBatchAcquisition();
        List<Guid> Acquire(IAcquisitionParameters acquisitionParameters);
    }

    /// <summary>Where a tile is and which images the host acquired for it.</summary>
    public interface IAcquisitionParameters
    {
        int X { get; set; }
        int Y { get; set; }
        int Z { get; set; }
        List<string> InputImageFiles { get; set; }
    }

    public interface IChannelGroup
    {
    }

    public interface IChannelMetadata
    {
        Guid Id { get; }
        string Name { get; }
        Color Color { get; }
        bool IsAdditive { get; }
        Dictionary<string, object> Metadata { get; }
        Guid? ChannelGroupGuid { get; }
    }

    public interface IResults
    {
        event EventHandler ChannelListChanged;
        event EventHandler<IImageResult> ImageResultAvailable;
        IEnumerable<Guid> ChannelList { get; }
        IEnumerable<IChannelGroup> ChannelGroupList { get; }
        Dictionary<Guid, IChannelMetadata> ChannelMetadaByChannelId { get; }
        Dictionary<Guid, IEnumerable<IImageResult>> ImageResultsByChannelId { get; }
        List<IResultFile> ExtraFiles { get; }
        IImageResult GetImageResult(Guid imageResultId);
    }
}

namespace Fenvaza.Interface.Dataset.Results
{
    public interface IResultFile
    {
        string Name { get; }
        string File { get; }
    }

    public interface IImageResult
    {
        Guid Id { get; }
        Guid ChannelId { get; }
        string ImagePath { get; }
        IAcquisitionParameters AcquisitionParameters { get; }
        Dictionary<string, object> Metadata { get; }
        List<IResultFile> ExtraFiles { get; }
        string ResultHash { get; }
    }
}

namespace Fenvaza.Interface.Dataset.AcquisitionReporter
{
    public enum AcquisitionState
    {
        Normal,
        Busy,
        Processing
    }

    public interface IAcquisitionReporter
    {
        AcquisitionState AcquisitionState { get; }
        event EventHandler StateChanged;
        TimeSpan EstimatedTime { get; }
        event EventHandler EstimatedTimeChanged;
        TimeSpan EstimatedTimeLeft { get; }
        event EventHandler EstimatedTimeLeftChanged;
        string Description { get; }
        event EventHandler DescriptionChanged;
    }
}
