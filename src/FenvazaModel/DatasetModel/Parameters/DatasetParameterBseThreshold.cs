/*
 * Stores the BSE threshold in the shared config and keeps it within 0 to 1 by clamping, so it is
 * never reported invalid.
 */
using Fenvaza.Interface.Dataset.Parameters;
using System;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.Parameters
{
    public class DatasetParameterBseThreshold : DatasetParameter, IBseThreshold
    {
        public double Value {
            get { return GetConfig().BseThreshold; }
            set
            {
                var currentConfig = GetConfig();
                currentConfig.BseThreshold = value;
                SetConfig(currentConfig);
                ValidateBseThreshold();
            }
        }

        public DatasetParameterBseThreshold(Guid id) : base(id)
        {
            IsAvailable = true;
            IsValid = true;
            IsValidHint = string.Empty;
        }

        private void ValidateBseThreshold()
        {
            // Assigning Value re-enters the setter, which stores the clamped number and validates
            // again; the second pass is in range and stops. For example, 1.4 is stored and then
            // replaced by 1.
            if(Value < 0)
            {
                //if it is negative change the value to 0
                Value = 0;
            } else if (Value > 1)
            {
                Value = 1;
            }

            IsValidHint = null;
            IsValid = true;
        }
    }
}
