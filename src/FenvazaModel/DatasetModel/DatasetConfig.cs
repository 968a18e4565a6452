using Fenvaza.Bruker.Common;
using Fenvaza.Bruker.FenvazaModel.DatasetModel.ResultsModel;
using System;
using System.Collections.Generic;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel
{
    /// <summary>
    /// Settings bag whose initializers are a fresh dataset's defaults; the lists start empty, never
    /// null.
    /// </summary>
    public class DatasetConfig
    {
        // Recipe name
        public string ProcessingRecipe { get; set; }

        // Everything below this comment needs to be serialized and deserialized in MapsAcquisitionRecord.
        // -------------------------------------------------------------------------------------------------

        // Count Time per-pixel (the time spent taking samples of x-rays produced by a cluster of atoms of a mineral)
        public double DwellTime { get; set; } = 0.008;

        // The list of elements we are Spectroscopy-Scanning for to classify different minerals.
        public List<string> Elements { get; set; } = new List<string>();

        // ITMS/APT/Grid scanning mode.
        public string AcquisitionMode { get; set; } = BrukerAcquisitionMode.Grid;

        /// <summary>
        /// In metres, so 3e-06 is 3 µm; validation compares it with the configured minimum in
        /// microns divided by 1e6.
        /// </summary>
        public double GrainSize { get; set; } = 3e-06;

        // A separator between each x-ray. Useful for the auto-classifier to know where one x-ray ends and another begins.
        public double XRaySpacing { get; set; } = 1e-06;

        // Min threshold to count BSE is a mineral.
        public double BseThreshold { get; set; } = 0.098;

        // The horizontal field width.
        public double TileImageHfw { get; set; } = 0.002;

        // Points to the imported .rsptngscan, .rsptgascan, or .rsptmlscan file that was imported into this 2-3-4 Maps Dataset.
        public Guid ExternalDatasetId { get; set; } = Guid.Empty;

        // The dwell time that was used when creating the BSE Overview Map
        public double BseDwellTime { get; set; } = 0.0001;

        // The high-voltage that was used when creating the BSE Overview Map
        public double BseHighVoltage { get; set; } = 15000d;

        // It's needed so IDatasetService::GetExistingDataset knows what to do when looking for old datasets.
        public string SystemType { get; set; } = "Unknown";

        public List<ChannelMetadata> Channels { get; set; } = new List<ChannelMetadata>();
        public List<ImageResult> ImageResults { get; set; } = new List<ImageResult>();
        public List<ResultFile> ExtraFiles { get; set; } = new List<ResultFile>();
    }
}
