/*
 * Stores the acquisition dwell time, in seconds, in the shared config and flags it invalid outside
 * 1 ms to 10 s.
 */
using Fenvaza.Interface.Dataset.Parameters;
using System;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.Parameters
{
    public class DatasetParameterDwellTime : DatasetParameter, IDwellTime
    {
        public double Value {
            get { return GetConfig().DwellTime; }
            set
            {
                var currentConfig = GetConfig();
                currentConfig.DwellTime = value;
                SetConfig(currentConfig);
                ValidateDwellTime();
            }
        }

        public DatasetParameterDwellTime(Guid id) : base(id)
        {
            IsAvailable = true;
            IsValid = true;
            IsValidHint = string.Empty;
        }

        private void ValidateDwellTime()
        {
            // Both bounds are inclusive: 0.001 and 10 are valid, 0.0009 gets the lower-bound hint
            // and 10.5 gets the upper one.
            if (Value < 0.001)
            {
                IsValidHint = "Dwell time must be greater than 1ms";
                IsValid = false;
            } else if (Value > 10)
            {
                IsValidHint = "Dwell time must be less than 10s";
                IsValid = false;
            }
            else
            {
                // Clearing the hint before setting IsValid means listeners of IsValidChanged
                // already see the empty hint.
                IsValidHint = null;
                IsValid = true;
            }
        }
    }
}
