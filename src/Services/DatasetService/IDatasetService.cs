/*
 * Contract for creating, cloning or opening a dataset by id within a workspace.
 */
using System;
using Fenvaza.Interface.Dataset;

namespace Fenvaza.Bruker.Services.DatasetService
{
    public interface IDatasetService
    {
        IDataset CreateNewDataset(string workspace);
    
        IDataset CloneDataset(Guid otherDatasetId, string workspace);
        IDataset GetExistingDataset(Guid existingDatasetId, string workspace);
    }
}
