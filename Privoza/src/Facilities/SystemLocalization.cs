/*
 * Lazily builds one shared dynamic string table. It is loaded as JSON from Lang/<language>.txt
 * only when the enable_translation setting is true; otherwise every lookup yields an empty string.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Privoza.Facilities
{
    public class SystemLocalization : Dynamic
    {
        private static SystemLocalization _singleton;

        private SystemLocalization()
        {
            if (SystemSettings.Settings.IsTrue(SystemSettings.Settings.enable_translation))
                Store = JsonConvert.DeserializeObject<IDictionary<string, object>>(File.ReadAllText(string.Format("Lang/{0}.txt", SystemSettings.Settings.language)));
        }

        public static object Localization
            => _singleton ?? (_singleton = new SystemLocalization());
        
    }
}
