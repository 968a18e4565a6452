/*
 * Stores the BSE high voltage in the shared config and revalidates after each write, reading the
 * value back from the config for the check.
 */
using Fenvaza.Interface.Dataset.Parameters;
using System;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.Parameters
{
    public class DatasetParameterBseHighVoltage : DatasetParameter, IBseHighVoltage
    {
        public double Value {
            get { return GetConfig().BseHighVoltage; }
            set
            {
                var currentConfig = GetConfig();
                currentConfig.BseHighVoltage = value;
                SetConfig(currentConfig);
                ValidateBseHighVoltage();
            }
        }

        public DatasetParameterBseHighVoltage(Guid id) : base(id)
        {
            IsAvailable = true;
            IsValid = true;
            IsValidHint = string.Empty;
        }

        private void ValidateBseHighVoltage()
        {
            // Only negative values fail; 0 V is accepted.
            if (Value < 0)
            {
                IsValidHint = "Bse high voltage must be greater than 0V";
                IsValid = false;
            }
            else
            {
                // A null hint makes the owning collection drop its stored error for this parameter
                // type.
                IsValidHint = null;
                IsValid = true;
            }
        }
    }
}
