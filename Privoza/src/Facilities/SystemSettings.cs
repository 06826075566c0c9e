/*
 * Holds the application settings in one lazily created dynamic instance, whose Store is read as
 * JSON from Settings.ini on first access. A missing file leaves the store empty, and a read or
 * parse error is printed to standard error, so lookups then return empty strings. Save merges any
 * extra values into Store and rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Privoza.Facilities
{
    public class SystemSettings : Dynamic
    {
        private static SystemSettings _singleton;
        private const string DefaultSettingsFilename = "Settings.ini";

        private SystemSettings() => Load(DefaultSettingsFilename);

        /// <summary>
        /// Gets the settings.
        /// </summary>
        public static dynamic Settings
            => _singleton ?? (_singleton = new SystemSettings());

        /// <summary>Gets all settings.</summary>
        public IDictionary<string, object> All
            => Store;

        /// <summary>
        /// True for a bool true, or for any value whose lowercased text is "1" or "true". A null
        /// argument throws at ToString().
        /// </summary>
        public bool IsTrue(object obj)
        {
            return (obj is bool && (bool)obj) || (new[] { "1", "true" }).Contains(obj.ToString().ToLower());
        }

        /// <summary>Saves all settings into a file.</summary>
        public bool Save(IDictionary<string, object> extraSettings, string filename = DefaultSettingsFilename)
        {
            try
            {
                // Extra keys overwrite existing ones and stay in memory even if the write then
                // fails.
                if (extraSettings != null)
                    foreach (var key in extraSettings.Keys)
                        Store[key] = extraSettings[key];
                var json = JsonConvert.SerializeObject(Store);
                File.WriteAllText(filename, json);
                return true;
            }
            catch (Exception ex) { Console.Error.WriteLine($"Cannot save {filename}.\n\n{ex.Message}"); }
            return false;
        }

        /// <summary>
        /// Turns each public property of the object into a key/value pair, so an anonymous object
        /// such as new { language = "en" } works.
        /// </summary>
        public bool Save(Object extraSettings, string filename = DefaultSettingsFilename)
            => Save(extraSettings.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(extraSettings, null)), filename);

        public bool Save(string filename = DefaultSettingsFilename)
            => Save(null, filename);

        /// <summary>Loads all settings from a file.</summary>
        private void Load(string filename = DefaultSettingsFilename)
        {
            try
            {
                // The store is replaced only when the file exists; otherwise the empty default
                // dictionary stays.
                if (File.Exists(filename))
                    Store = JsonConvert.DeserializeObject<IDictionary<string, object>>(File.ReadAllText(filename));
            }
            catch (Exception ex) { Console.Error.WriteLine($"Cannot load {filename}.\n\n{ex.Message}"); }
        }
    }
}
