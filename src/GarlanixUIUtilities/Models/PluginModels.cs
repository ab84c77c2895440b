/*
 * Plain data shapes for plugin manifests. A PluginModel maps uint keys to PluginDevice entries,
 * and each entry holds one PluginToolsManifest. The manifest's tools carry option lists, and its
 * tasks carry rotate-left and rotate-right texts and images. The four manifest classes use
 * Newtonsoft's snake-case naming, so a property such as PluginTools reads and writes the JSON key
 * plugin_tools.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace GarlanixUIUtilities.Models
{
    public class PluginModel
    {
        /// <summary>
        /// Starts null when not set, unlike the manifest's lists, so code reading it has to check
        /// it before use.
        /// </summary>
        public Dictionary<uint, PluginDevice> Devices { get; set; }
    }

    public class PluginDevice
    {
        public PluginToolsManifest Tools { get; set; }
    }

    /// <summary>
    /// A plugin's tools and tasks: the shape of the manifest files and of the register message's
    /// tools. The lists are empty, not null, when the manifest has none.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class PluginToolsManifest
    {
        public string GUID { get; set; }
        /// <summary>
        /// The list has to exist from construction because the tests fill these lists through
        /// collection initializers, which add to the list rather than assign it.
        /// </summary>
        public List<PluginTool> PluginTools { get; set; } = new List<PluginTool>();
        public List<PluginTask> PluginTasks { get; set; } = new List<PluginTask>();
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class PluginTool
    {
        public string Name { get; set; }
        public List<PluginToolOption> ToolOptions { get; set; } = new List<PluginToolOption>();
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class PluginToolOption
    {
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
        public string ImageFilePath { get; set; }
        /// <summary>
        /// Nullable so a manifest can leave the size out; null then stays distinct from a size of
        /// zero.
        /// </summary>
        public double? OverlayWidth { get; set; }
        public double? OverlayHeight { get; set; }
        /// <summary>
        /// Nullable for the same reason: an absent flag reads as null rather than false.
        /// </summary>
        public bool? UpdateOverlayOnValueChange { get; set; }
        public string HintText { get; set; }
        public string HintTextEdit { get; set; }
        public string HintTextEditForTrackball { get; set; }
        public string MinValueText { get; set; }
        public string MaxValueText { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class PluginTask
    {
        public string Name { get; set; }
        public string ImageFilePath { get; set; }
        public string RotateLeftText { get; set; }
        public string RotateLeftImageFilePath { get; set; }
        public string RotateRightText { get; set; }
        public string RotateRightImageFilePath { get; set; }
    }
}
