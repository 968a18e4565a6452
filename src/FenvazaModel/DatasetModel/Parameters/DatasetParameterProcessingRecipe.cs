/*
 * Stores the processing recipe string in the shared config, reached through ConfigObject by this
 * object's Guid. The parameter starts out available and valid with an empty hint.
 */
using Fenvaza.Interface.Dataset.Parameters;
using System;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.Parameters
{
    public class DatasetParameterProcessingRecipe : DatasetParameter, IProcessingRecipe
    {
        public string Value {
            // Read straight from the stored config on each access, so other objects sharing the
            // Guid see the same value.
            get { return GetConfig().ProcessingRecipe; }
            set
            {
                var currentConfig = GetConfig();
                currentConfig.ProcessingRecipe = value;
                SetConfig(currentConfig);
                ValidateProcessingRecipe();
            }
        }

        public DatasetParameterProcessingRecipe(Guid id) : base(id)
        {
            IsAvailable = true;
            IsValid = true;
            IsValidHint = string.Empty;
        }

        private void ValidateProcessingRecipe()
        {
        }
    }
}
