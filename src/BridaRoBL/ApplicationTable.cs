using System;
using System.Collections.Generic;
using System.IO;
using GarlanixUIUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BridaRoBL
{
    /// <summary>
    /// The applications that the device manager keeps profiles for, read from the table file it
    /// writes under the machine's common application data.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class ApplicationTable
    {
        public static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BridaRo", "ApplicationTable.json");

        public List<AppEntry> AppEntries { get; set; }

        /// <summary>
        /// Returns null when there is no table or it can't be read.
        /// </summary>
        public static ApplicationTable ReloadApplicationTable()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    return JsonConvert.DeserializeObject<ApplicationTable>(File.ReadAllText(FilePath));
                }

                GarlanixTracer.TraceInformation($"ApplicationTable.ReloadApplicationTable() - No application table at {FilePath}");
            }
            catch (Exception ex)
            {
                GarlanixTracer.TraceError($"ApplicationTable.ReloadApplicationTable() - Reading {FilePath} failed: {ex.Message}");
            }

            return null;
        }

        [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
        public class AppEntry
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string IconPath { get; set; }
            public string FullPath { get; set; }
        }
    }
}
