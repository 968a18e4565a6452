/*
 * Stores the grain size, in metres, in the shared config. It validates the value between a minimum
 * read in microns from the configuration service and a fixed 10 mm ceiling.
 */
using Fenvaza.Interface.Dataset.Parameters;
using Fenvaza.Bruker.Services;
using Fenvaza.Bruker.Services.ConfigurationService;
using System;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.Parameters
{
    public class DatasetParameterGrainSize : DatasetParameter, IGrainSize
    {
        public double Value {
            get { return GetConfig().GrainSize; }
            set
            {
                var currentConfig = GetConfig();
                currentConfig.GrainSize = value;
                SetConfig(currentConfig);
                ValidateGrainSize();
            }
        }

        /// <summary>
        /// Looked up from the service locator on each access, so the minimum is read again at every
        /// validation.
        /// </summary>
        private IConfigurationService configurationService => FenvazaServices.Get<IConfigurationService>();

        public DatasetParameterGrainSize(Guid id) : base(id)
        {
            IsAvailable = true;
            IsValid = true;
            IsValidHint = string.Empty;
        }

        private void ValidateGrainSize()
        {
            // Microns are divided by 1e6 to compare in metres: a minimum of 5 gives 5e-6 m, so
            // 4e-6 fails.
            if (Value < configurationService.MinimumGrainSizeInMicrons / 1e6)
            {
                IsValidHint = string.Format("Grain Size must be greater than {0}um", configurationService.MinimumGrainSizeInMicrons);
                IsValid = false;
            } else if (Value > 0.01)
            {
                // 0.01 m equals 10 mm, and exactly 0.01 is still valid.
                IsValidHint = "Grain Size must be smaller than 10mm";
                IsValid = false;
            }
            else
            {
                IsValidHint = null;
                IsValid = true;
            }
        }
    }
}
