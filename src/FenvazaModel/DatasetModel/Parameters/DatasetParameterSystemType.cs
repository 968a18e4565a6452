/*
 * Stores the system type string in the shared config and marks it invalid when it is null or empty
 * after a write.
 */
using Fenvaza.Interface.Dataset.Parameters;
using System;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.Parameters
{
    public class DatasetParameterSystemType : DatasetParameter, ISystemType
    {
        public string Value {
            get { return GetConfig().SystemType; }
            set
            {
                var currentConfig = GetConfig();
                currentConfig.SystemType = value;
                SetConfig(currentConfig);
                ValidateSystemType();
            }
        }

        public DatasetParameterSystemType(Guid id) : base(id)
        {
            IsAvailable = true;
            IsValid = true;
            IsValidHint = string.Empty;
        }

        private void ValidateSystemType()
        {
            // A string of only spaces still counts as set.
            if (string.IsNullOrEmpty(Value))
            {
                IsValidHint = "System type must be set!";
                IsValid = false;
            }
            else
            {
                // A null hint removes this type's entry from the collection's error list.
                IsValidHint = null;
                IsValid = true;
            }
        }
    }
}
