using System;
using System.IO;

namespace GarlanixUIUtilities
{
    /// <summary>
    /// Where the program, the plugins and the user keep their files. Folders end in a separator,
    /// since callers append file names to them.
    /// </summary>
    public static class DirectoryHelper
    {
        private const string ProductFolder = "BridaRo";
        private const string ToolsManifestFileName = "tools.json";

        public static string GetPluginDirectory()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins") + Path.DirectorySeparatorChar;
        }

        public static string GetThirdpartyPluginDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductFolder, "Plugins") + Path.DirectorySeparatorChar;
        }

        public static string GetImagesDirectory()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images") + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The tools as the user arranged them, which take the place of the plugin's own.
        /// </summary>
        public static string GetUserToolsManifestJsonFilePath(string guid)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductFolder, "Plugins", guid, ToolsManifestFileName);
        }

        public static string GetToolsManifestJsonFilePath(string guid)
        {
            return Path.Combine(GetPluginDirectory(), guid, ToolsManifestFileName);
        }

        public static string GetToolsManifestJsonFilePathForDevice(string guid, uint deviceId)
        {
            return Path.Combine(GetPluginDirectory(), guid, deviceId.ToString(), ToolsManifestFileName);
        }

        public static string GetThirdpartyToolsManifestJsonFilePath(string guid)
        {
            return Path.Combine(GetThirdpartyPluginDirectory(), guid, ToolsManifestFileName);
        }
    }
}
