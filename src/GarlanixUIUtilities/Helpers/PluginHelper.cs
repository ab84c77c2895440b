/*
 * Checks that the nested plugin, device and tool data exist before callers index into them, and
 * finds a plugin image under the first install folder that holds it.
 */
using System.Collections.Generic;
using System.IO;
using GarlanixUIUtilities.Models;

namespace GarlanixUIUtilities.Helpers
{
    /// <summary>
    /// Each check guards one more link of pluginsDictionary[guid].Devices[deviceId].Tools.
    /// </summary>
    public static class PluginHelper
    {
        public static bool ContainsPlugin(Dictionary<string, PluginModel> pluginsDictionary, string guid)
        {
            // Dictionary throws on a null key, so a null guid returns false before the lookup is
            // made.
            return guid != null && pluginsDictionary.ContainsKey(guid);
        }

        public static bool ContainsDevice(Dictionary<string, PluginModel> pluginsDictionary, string guid, uint deviceId)
        {
            // The && checks stop at the first missing link, so each index further along runs only
            // when the link before it exists.
            return ContainsPlugin(pluginsDictionary, guid) && pluginsDictionary[guid].Devices != null && pluginsDictionary[guid].Devices.ContainsKey(deviceId);
        }

        public static bool ContainsToolsData(Dictionary<string, PluginModel> pluginsDictionary, string guid, uint deviceId)
        {
            return ContainsDevice(pluginsDictionary, guid, deviceId) && pluginsDictionary[guid].Devices[deviceId].Tools != null;
        }

        /// <summary>
        /// The first install path that holds the plugin's image, or null when none does.
        /// </summary>
        public static string GetImagePaths(string[] installPaths, string guid, string imageFilePath)
        {
            if (string.IsNullOrWhiteSpace(imageFilePath))
            {
                return null;
            }

            // Install paths are tried in the order given, so an earlier folder wins. With paths A
            // and B both holding guid/icon.png, A/guid/icon.png is returned.
            foreach (string installPath in installPaths)
            {
                string imagePath = Path.Combine(installPath, guid, imageFilePath);
                if (File.Exists(imagePath))
                {
                    return imagePath;
                }
            }

            return null;
        }
    }
}
