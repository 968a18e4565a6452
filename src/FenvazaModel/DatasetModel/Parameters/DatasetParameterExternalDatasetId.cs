/*
 * Stores the Guid of an external dataset in the shared config and marks it invalid when it is
 * Guid.Empty.
 */
using Fenvaza.Interface.Dataset.Parameters;
using System;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.Parameters
{
    public class DatasetParameterExternalDatasetId : DatasetParameter, IExternalDatasetId
    {
        public Guid Value {
            get { return GetConfig().ExternalDatasetId; }
            set
            {
                var currentConfig = GetConfig();
                currentConfig.ExternalDatasetId = value;
                SetConfig(currentConfig);
                ValidateExternalDatasetId();
            }
        }

        public DatasetParameterExternalDatasetId(Guid id) : base(id)
        {
            IsAvailable = true;
            IsValid = true;
            IsValidHint = string.Empty;
        }

        private void ValidateExternalDatasetId()
        {
            // Only Guid.Empty is rejected; any other Guid passes with no further check.
            if (Value == Guid.Empty)
            {
                IsValidHint = "External guid id cannot be an empty Guid.";
                IsValid = false;
            }
            else
            {
                // Clearing the hint first means IsValidChanged listeners see no stale message.
                IsValidHint = null;
                IsValid = true;
            }
        }
    }
}
