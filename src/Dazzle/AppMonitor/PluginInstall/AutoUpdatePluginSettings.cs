/*
 * Declares the JSON shape of plugin auto-update settings for Newtonsoft.Json. The shape is a
 * plugin name and id plus nested version and deployment rules, and a separate name/version pair.
 * Boolean settings default to false when their key is missing from the JSON.
 */
using Newtonsoft.Json;

namespace Dazzle.AppMonitor.PluginInstall
{
    public class AutoUpdatePluginSettings
    {
        [JsonProperty("pluginSettings")]
        public PluginSettings? PluginSettings { get; set; }

        [JsonProperty("pluginName")]
        public string? PluginName { get; set; }

        [JsonProperty("pluginId")]
        public string? PluginId { get; set; }
    }

    public class PluginSettings
    {
        [JsonProperty("upgradeToLatest")]
        public bool UpgradeToLatest { get; set; } = false;

        [JsonProperty("deploymentMode")]
        public string? DeploymentMode { get; set; }

        [JsonProperty("stream")]
        public string? Stream { get; set; }

        [JsonProperty("maximumAllowedVersion")]
        public string? MaximumAllowedVersion { get; set; }

        [JsonProperty("minimumAllowedVersion")]
        public string? MinimumAllowedVersion { get; set; }

        [JsonProperty("delayGroup")]
        public string? DelayGroup { get; set; }

        /// <summary>
        /// Maps the uppercase "FTU" key, unlike the camel-case keys around it.
        /// </summary>
        [JsonProperty("FTU")]
        public bool IsFTU { get; set; } = false;

        [JsonProperty("blocking")]
        public bool IsBlocking { get; set; } = false;

        [JsonProperty("detectRule")]
        public string? DetectRule { get; set; }
    }

    public class PluginInfo
    {
        /// <summary>
        /// These are public fields initialized with null! to satisfy nullable checks. They still
        /// hold null if the JSON omits the key.
        /// </summary>
        [JsonProperty("name")]
        public string Name = null!;

        [JsonProperty("version")]
        public string Version = null!;
    }
}
