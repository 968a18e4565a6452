/*
 * Base class for the dataset parameters. It keeps availability, validity and a validation hint,
 * and raises a change event on each assignment, even when the value is unchanged. The value itself
 * lives in the shared config reached through ConfigObject.
 */
using Fenvaza.Bruker.Common;
using Fenvaza.Interface.Dataset.Parameters;
using System;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.Parameters
{
    public class DatasetParameter : ConfigObject, IDataSetParameter
    {
        private bool isAvailable;
        public bool IsAvailable {
            get => isAvailable;
            set
            {
                isAvailable = value;
                IsAvailableChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler IsAvailableChanged;

        private bool isValid;
        public bool IsValid {
            get => isValid;
            set
            {
                isValid = value;
                IsValidChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler IsValidChanged;

        private string isValidHint;
        public string IsValidHint
        {
            get => isValidHint;
            set
            {
                isValidHint = value;
                IsValidHintChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler IsValidHintChanged;

        /// <summary>
        /// Derived constructors set all three properties, so their events fire before any outside
        /// handler can be attached.
        /// </summary>
        public DatasetParameter(Guid id) : base(id)
        {
        }
    }
}
