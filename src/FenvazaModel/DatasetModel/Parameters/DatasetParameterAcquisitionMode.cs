/*
 * Stores the acquisition mode string in the shared config. After each write it checks the string
 * against the two Bruker modes, setting the hint before the validity flag. It can also map the
 * stored string to a ScanMode.
 */
using Fenvaza.Interface.Dataset.Parameters;
using Fenvaza.Bruker.Common;
using Fenvaza.Bruker.Services.ScanMapService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.Parameters
{
    public class DatasetParameterAcquisitionMode : DatasetParameter, IAcquisitionMode
    {
        public string Value {
            get { return GetConfig().AcquisitionMode; }
            set
            {
                var currentConfig = GetConfig();
                currentConfig.AcquisitionMode = value;
                SetConfig(currentConfig);
                ValidateAcquisitionMode();
            }
        }

        /// <summary>
        /// GetAvailableAcquisitionModes hands out this same list instance, so changes callers make
        /// to it also change what validation accepts.
        /// </summary>
        private readonly List<string> acquistionModes = new List<string>() { BrukerAcquisitionMode.Grid, BrukerAcquisitionMode.Centroid };

        public DatasetParameterAcquisitionMode(Guid id) : base(id)
        {
            IsAvailable = true;
            IsValid = true;
            IsValidHint = string.Empty;
        }

        public IList<string> GetAvailableAcquisitionModes()
        {
            return acquistionModes;
        }

        public ScanMode GetValueAsScanMode()
        {
            switch (Value)
            {
                case BrukerAcquisitionMode.Grid:
                    return ScanMode.Grid;
                case BrukerAcquisitionMode.Centroid:
                    return ScanMode.Centroid;
            }

            // Any other value, including null, ends up here.
            throw new NotImplementedException("not scan mode implemented for acquisition mode " + Value);
        }

        private void ValidateAcquisitionMode()
        {
            // The comparison is ordinal, so a mode that differs only in letter case is invalid.
            var isValidAcquisitionMode = acquistionModes.Contains(Value, StringComparer.Ordinal);
            if (!isValidAcquisitionMode)
            {
                // Each append raises IsValidHintChanged again; the final text lists every mode on
                // its own indented line.
                IsValidHint = "Invalid acquisition mode. Available modes:\n";
                foreach (var acquisitionMode in acquistionModes)
                {
                    IsValidHint += "    " + acquisitionMode + "\n";
                }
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
