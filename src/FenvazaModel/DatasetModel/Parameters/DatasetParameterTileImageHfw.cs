/*
 * Stores the tile image HFW in the shared config and, after each write, accepts only values above
 * zero.
 */
using Fenvaza.Interface.Dataset.Parameters;
using System;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.Parameters
{
    public class DatasetParameterTileImageHfw : DatasetParameter, ITileImageHFW
    {
        public double Value {
            get { return GetConfig().TileImageHfw; }
            set
            {
                var currentConfig = GetConfig();
                currentConfig.TileImageHfw = value;
                SetConfig(currentConfig);
                ValidateTileImageHfw();
            }
        }

        public DatasetParameterTileImageHfw(Guid id) : base(id)
        {
            IsAvailable = true;
            IsValid = true;
            IsValidHint = string.Empty;
        }

        private void ValidateTileImageHfw()
        {
            // Zero itself is rejected, unlike the BSE dwell time and voltage checks, which accept
            // 0.
            if (Value <= 0)
            {
                IsValidHint = "Image HFW must be greater than 0um";
                IsValid = false;
            }
            else
            {
                // A null hint makes the owning collection drop its error entry for this type.
                IsValidHint = null;
                IsValid = true;
            }
        }
    }
}
