// Stand-in for the maker's CtxGacs.CLI library (the GACS client's handler types), which can't be had
// here: only the members the service's handlers and the example use.
using System.Collections.Generic;
using CtxNetworking.CLI;
using CtxUtils.CLI;

namespace CtxGacs.CLI
{
    public interface ICtxHttpHeaderProviderServiceCLI
    {
        List<GacsPluginCLI> InstalledPlugins();
        Dictionary<string, string> HttpMonitoringHeaders();
        KeyValuePair<string, string> UniqueTransactionIdHeader();
    }

    public interface ICtxAuthenticatingHttpDelegateCLI
    {
        void AsyncPerformAuthenticatedURLRequest(ICtxUrlRequestCLI request, bool prefersUserAuthentication, GacsAuthenticatedRequestCallbackCLI completionHandler);
    }

    public delegate void GacsAuthenticatedRequestCallbackCLI(HttpResponseCLI response, CtxErrorCLI error);

    public class GacsPluginCLI
    {
        public GacsPluginCLI(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; }
        public string Version { get; }
    }

    public class GacsSettingValueCLI<T>
    {
        public GacsSettingValueCLI(T value) => Value = value;
        public T Value { get; }
    }

    public class GacsGetSettingResultCLI<T>
    {
        public GacsGetSettingResultCLI(bool isSuccess, GacsSettingValueCLI<T> settingValue)
        {
            IsSuccess = isSuccess;
            SettingValue = settingValue;
        }

        public bool IsSuccess { get; }
        public GacsSettingValueCLI<T> SettingValue { get; }
    }

    public enum GacsEnvironmentCLI
    {
        Production,
        Staging,
        ProductionUSGov,
        StagingUSGov
    }
}
