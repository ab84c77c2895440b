using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace GarlanixUIUtilities.Helpers
{
    /// <summary>
    /// The plugins' strings, read from Localization/&lt;culture&gt;.json in each plugin's folder.
    /// </summary>
    public class PluginTranslationHelper
    {
        private const string DefaultCultureName = "en";
        private readonly Dictionary<string, Dictionary<string, string>> _translations = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Loads the strings for the culture, else the English ones; a plugin without either is
        /// registered with none.
        /// </summary>
        public void RegisterNewPlugin(string guid, string installDir, CultureInfo culture)
        {
            Dictionary<string, string> strings = new Dictionary<string, string>();
            string localizationDir = Path.Combine(installDir, guid, "Localization");

            foreach (string cultureName in new[] { culture.Name, culture.TwoLetterISOLanguageName, DefaultCultureName })
            {
                string stringsFilePath = Path.Combine(localizationDir, cultureName + ".json");
                if (!string.IsNullOrEmpty(cultureName) && File.Exists(stringsFilePath))
                {
                    strings = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(stringsFilePath));
                    break;
                }
            }

            GarlanixTracer.TraceInformation($"PluginTranslationHelper.RegisterNewPlugin() - {strings.Count} strings for plugin {guid}");
            _translations[guid] = strings;
        }

        public bool IsPluginRegistered(string guid)
        {
            return _translations.ContainsKey(guid);
        }

        public string GetTranslationString(string guid, string key)
        {
            return GetTranslationString(guid, key, false);
        }

        /// <summary>
        /// A key without a string gives the key itself, or an empty string when emptyIfMissing.
        /// </summary>
        public string GetTranslationString(string guid, string key, bool emptyIfMissing)
        {
            if (key != null && _translations.TryGetValue(guid, out Dictionary<string, string> strings) && strings.TryGetValue(key, out string translation))
            {
                return translation;
            }

            return emptyIfMissing ? "" : key;
        }
    }
}
