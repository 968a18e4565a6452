/*
 * Stores the list of element symbols in the shared config and checks each entry for a name of one
 * or two characters, collecting one hint line per bad entry.
 */
using Fenvaza.Interface.Dataset.Parameters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.Parameters
{
    public class DatasetParameterElements : DatasetParameter, IElements
    {

        public DatasetParameterElements(Guid id) : base(id)
        {
            IsAvailable = true;
            IsValid = true;
            IsValidHint = string.Empty;
            // Runs once on construction against whatever the stored config holds, before the
            // collection subscribes to this parameter's events.
            ValidateElementCollection();
        }

        public void SetElements(List<string> elements)
        {
            var currentConfig = GetConfig();
            currentConfig.Elements = elements;
            SetConfig(currentConfig);

            //we need to validate the new collection when it is changed
            ValidateElementCollection();
        }

        public List<string> GetElements()
        {
            return GetConfig().Elements;
        }

        private void ValidateElementCollection()
        {
            IsValidHint = null;
            var isValid = true;
            // ToList works on a snapshot; for example, ["Fe", "", "Abc"] gives two hint lines and
            // sets IsValid to false.
            foreach (var element in GetElements().ToList())
            {
                // For a null entry the null-conditional comparison is false, so null falls through
                // to the empty-name branch.
                if (element?.Length > 2)
                {
                    IsValidHint += "'" + element + "' is an invalid element. No element has over 2 characters in it's name\n";
                    isValid = false;
                } else if (string.IsNullOrEmpty(element))
                {
                    IsValidHint += "'" + element + "' is an invalid element. An element needs a name\n";
                    isValid = false;
                }
            }
            IsValid = isValid;
        }
    }
}
