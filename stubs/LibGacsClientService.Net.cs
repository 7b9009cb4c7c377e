// Stand-in for the maker's LibGacsClientService.Net library (the config service's client), which
// can't be had here. The config service's answer is the JSON file gacs-settings.json beside the
// running program: {"Environment": "Staging", "<service>": {"<setting>": "<value>"}}.
using System;
using System.IO;
using System.Text.Json.Nodes;
using CtxGacs.CLI;

namespace LibGacsClientService.Net
{
    public class GacsClientService
    {
        private static readonly GacsClientService Shared = new GacsClientService();

        public static GacsClientService SharedService() => Shared;

        public GacsGetSettingResultCLI<string> GetStringSetting(string service, string name, object context)
        {
            var value = GacsSettingsFile.Read()?[service]?[name]?.GetValue<string>();
            return new GacsGetSettingResultCLI<string>(value != null, new GacsSettingValueCLI<string>(value));
        }
    }

    public static class GacsConfigurationHelper
    {
        public static GacsEnvironmentCLI ResolveGacsEnvironment(object context)
        {
            var name = GacsSettingsFile.Read()?["Environment"]?.GetValue<string>();
            return Enum.TryParse(name, true, out GacsEnvironmentCLI env) ? env : GacsEnvironmentCLI.Production;
        }
    }

    internal static class GacsSettingsFile
    {
        public static JsonNode Read()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "gacs-settings.json");
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null;
        }
    }
}
