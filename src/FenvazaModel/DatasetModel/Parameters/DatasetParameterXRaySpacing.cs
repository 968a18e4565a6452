/*
 * Stores the X-ray point spacing, in metres, in the shared config and flags it invalid outside 0.1
 * µm to 1 mm. The classifier later squares this value into an area.
 */
using Fenvaza.Interface.Dataset.Parameters;
using System;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.Parameters
{
    public class DatasetParameterXRaySpacing : DatasetParameter, IXRaySpacing
    {
        public double Value {
            get { return GetConfig().XRaySpacing; }
            set
            {
                var currentConfig = GetConfig();
                currentConfig.XRaySpacing = value;
                SetConfig(currentConfig);
                ValidateXRaySpacing();
            }
        }

        public DatasetParameterXRaySpacing(Guid id) : base(id)
        {
            IsAvailable = true;
            IsValid = true;
            IsValidHint = string.Empty;
        }

        private void ValidateXRaySpacing()
        {
            // 1e-7 m is 0.1 µm and 0.001 m is 1 mm, and both ends are valid; for example, 5e-6
            // passes and 2e-3 fails.
            if (Value < 0.00000010)
            {
                IsValidHint = "X-ray Spacing must be greater than 0.1um";
                IsValid = false;
            } else if (Value > 0.001)
            {
                IsValidHint = "X-ray Spacing must be smaller than 1mm";
                IsValid = false;
            }
            else
            {
                // Clearing the hint first means IsValidChanged listeners never see a stale
                // message.
                IsValidHint = null;
                IsValid = true;
            }
        }
    }
}
