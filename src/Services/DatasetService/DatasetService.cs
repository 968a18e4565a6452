/*
 * Logs each request and passes dataset creation, lookup and cloning to the Dataset model, always
 * handing on the workspace.
 */
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Interface.Dataset;
using System;

namespace Fenvaza.Bruker.Services.DatasetService
{
    public class DatasetService : IDatasetService
    {
        public IDataset CreateNewDataset(string workspace)
        {
            Log.Info("Creating new dataset");
            return new Fenvaza.Bruker.FenvazaModel.DatasetModel.Dataset(workspace);
        }

        public IDataset CloneDataset(Guid otherDatasetId, string workspace)
        {
            Log.Info($"Creating dataset clone of dataset {otherDatasetId}");
            // The source dataset is looked up in the same workspace that the clone is created in,
            // because there is no separate parameter for the source workspace.
            return Fenvaza.Bruker.FenvazaModel.DatasetModel.Dataset.GetExisting(otherDatasetId, workspace).Clone(workspace);
        }

        public IDataset GetExistingDataset(Guid existingDatasetId, string workspace)
        {
            Log.Info($"Getting previous dataset {existingDatasetId}");
            return Fenvaza.Bruker.FenvazaModel.DatasetModel.Dataset.GetExisting(existingDatasetId, workspace);
        }
    }
}
