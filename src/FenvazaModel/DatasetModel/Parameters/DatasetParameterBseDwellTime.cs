/*
 * Stores the BSE dwell time in the shared config and revalidates after each write, reading the
 * value back from the config for the check.
 */
using Fenvaza.Interface.Dataset.Parameters;
using System;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.Parameters
{
    public class DatasetParameterBseDwellTime : DatasetParameter, IBseDwellTime
    {
        public double Value {
            get { return GetConfig().BseDwellTime; }
            set
            {
                var currentConfig = GetConfig();
                currentConfig.BseDwellTime = value;
                SetConfig(currentConfig);
                ValidateDwellTime();
            }
        }

        public DatasetParameterBseDwellTime(Guid id) : base(id)
        {
            IsAvailable = true;
            IsValid = true;
            IsValidHint = string.Empty;
        }

        private void ValidateDwellTime()
        {
            // Only negative values are rejected; zero passes as valid.
            if (Value < 0)
            {
                IsValidHint = "Dwell time must be greater than 0s";
                IsValid = false;
            }
            else
            {
                // A null hint makes the owning collection drop any earlier error entry for this
                // parameter.
                IsValidHint = null;
                IsValid = true;
            }
        }
    }
}
