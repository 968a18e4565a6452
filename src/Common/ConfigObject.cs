/*
 * Gives subclasses read and write access to one DatasetConfig stored in the settings service under
 * the string form of a Guid. Several objects built with the same Guid read and write the same
 * stored config, each through a read-modify-write of the whole object.
 */
using Fenvaza.Bruker.FenvazaModel.DatasetModel;
using Fenvaza.Bruker.Services;
using Fenvaza.Bruker.Services.SettingsService;
using System;

namespace Fenvaza.Bruker.Common
{
    /// <summary>
    /// A simple class to provide generic access to a stored dataset config.
    /// </summary>
    public class ConfigObject
    {
        private Guid configId;

        /// <summary>
        /// Resolved from the service locator on every access rather than held in a field.
        /// </summary>
        private ISettingsService settingsService => FenvazaServices.Get<ISettingsService>();

        protected DatasetConfig GetConfig()
        {
            if (configId == Guid.Empty)
            {
                throw new Exception("Config object not initialized correctly. ConfigId must be set.");
            }

            // Until SetConfig is called, each read returns a fresh default config that is not
            // stored.
            if (settingsService.HasValue(configId.ToString()))
            {
                return settingsService.GetValue<DatasetConfig>(configId.ToString());
            }
            // just give back a new config, if none was stored
            return new DatasetConfig();
        }

        protected void SetConfig(DatasetConfig value)
        {
            if (configId == Guid.Empty)
            {
                throw new Exception("Config object not initialized correctly. ConfigId must be set.");
            }

            settingsService.SetValue(configId.ToString(), value);
        }

        /// <summary>
        /// An empty Guid is accepted here, but it makes every later GetConfig or SetConfig call
        /// throw.
        /// </summary>
        public ConfigObject(Guid sharedObjectId)
        {
            configId = sharedObjectId;
        }
    }
}
