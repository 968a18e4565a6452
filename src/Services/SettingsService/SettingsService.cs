/*
 * Stores settings objects as indented JSON files in a DataSets folder next to the executing
 * assembly, one file per key, with an in-memory cache in front. Every public method locks the
 * instance, so cache and file access are serialised. File names use only the first eight
 * characters of the key. Keys that share that prefix share a file, and keys shorter than eight
 * characters throw from Substring.
 */
using Fenvaza.Bruker.Services.ServiceContainer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Fenvaza.Bruker.Services.SettingsService
{
    public class SettingsService : ISettingsService
    {
        private string settingsDirectory
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DataSets");
            }
        }

        private Dictionary<string, object> valuesByKey = new Dictionary<string, object>();

        /// <summary>
        /// Creating the folder up front means later reads and writes do not fail on a missing
        /// directory.
        /// </summary>
        public SettingsService()
        {
            if (!Directory.Exists(settingsDirectory))
            {
                Directory.CreateDirectory(settingsDirectory);
            }
        }

        public bool HasValue(string key)
        {
            lock (this)
            {
                if (valuesByKey.ContainsKey(key))
                {
                    return true;
                }

                // A key also counts as present when only its file exists, and the file is not
                // loaded here.
                return File.Exists(GetDatasetSettingsFileName(key));
            }
        }

        public T GetValue<T>(string key)
        {
            lock (this)
            {
                if (valuesByKey.ContainsKey(key))
                {
                    // The cached object is cast to T, so asking for a different type than the one
                    // stored throws InvalidCastException.
                    return (T)valuesByKey[key];
                }

                // A missing file yields an empty JObject, so T is deserialised from {}.
                JObject settings = Read(key);
                if(settings == null)
                {
                    settings = new JObject();
                }

                var value = settings.ToObject<T>();
                valuesByKey.Add(key, value);
                // The JSON that was read, or {} when none was, is written back straight away. The
                // file content therefore comes from the JObject, not from the converted value.
                Write(key, settings);
                return value;
            }
        }

        public void SetValue<T>(string key, T value)
        {
            lock (this)
            {
                // For reference types the cache holds the caller's own instance. Later changes to
                // that object show up in GetValue without being written to the file.
                valuesByKey[key] = value;
                // JObject.FromObject throws for values that do not serialise to a JSON object,
                // such as a number or a string.
                Write(key, JObject.FromObject(value));
            }
        }

        private JObject Read(string key)
        {
            var filename = GetDatasetSettingsFileName(key);
            if(File.Exists(filename))
            {
                return JsonConvert.DeserializeObject<JObject>(File.ReadAllText(filename));
            }
            else
            {
                return null;
            }
        }

        private void Write(string key, JObject settings)
        {
            File.WriteAllText(GetDatasetSettingsFileName(key), JsonConvert.SerializeObject(settings, Formatting.Indented));
        }

        private string GetDatasetSettingsFileName(string key)
        {
            // For example, a key "abcdefgh-1234" maps to "abcdefgh-settings.json".
            return Path.Combine(settingsDirectory, key.Substring(0, 8) + "-settings.json");
        }
    }
}
