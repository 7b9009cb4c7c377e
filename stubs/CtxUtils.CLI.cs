// Stand-in for the maker's CtxUtils.CLI library (its logger hook and error type), which can't be had
// here: only the members the service and the example use.
using System.Collections.Generic;

namespace CtxUtils.CLI
{
    public interface ICtxUtilsLoggerDelegateCLI
    {
        void LogFatal(string fileName, string functionName, string message, uint lineNumber);
        void LogError(string fileName, string functionName, string message, uint lineNumber);
        void LogWarning(string fileName, string functionName, string message, uint lineNumber);
        void LogInfo(string fileName, string functionName, string message, uint lineNumber);
        void LogVerbose(string fileName, string functionName, string message, uint lineNumber);
        void LogAOL(string fileName, string functionName, string message, uint lineNumber);
    }

    public class CtxErrorCLI
    {
        public CtxErrorCLI(string domain, int code, Dictionary<string, string> userInfo)
        {
            Domain = domain;
            Code = code;
            UserInfo = userInfo;
        }

        public string Domain { get; }
        public int Code { get; }
        public Dictionary<string, string> UserInfo { get; }
    }
}
