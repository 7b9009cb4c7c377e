using log4net;
using System;
using CtxUtils.CLI;

namespace UpdaterService
{
    /// <summary>
    /// Logger class for LibCtxUtils
    /// </summary>
    internal class UpdaterServiceLoggerDelegate : ICtxUtilsLoggerDelegateCLI
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(UpdaterServiceLoggerDelegate));

        #region ICtxUtilsLoggerDelegateCLI Members

        /// <summary>
        /// Fatal logger
        /// </summary>
        /// <param name="fileName"><see cref="String"/> file name</param>
        /// <param name="functionName"><see cref="String"/> function name</param>
        /// <param name="message"><see cref="String"/> message</param>
        /// <param name="lineNumber"><see cref="UInt32"/> line number</param>
        public void LogFatal(string fileName, string functionName, string message, uint lineNumber)
        {
            Log.FatalFormat("[{0}:{1}] {2}: {3}", fileName, lineNumber, functionName, message);
        }

        /// <summary>
        /// Error logger
        /// </summary>
        /// <param name="fileName"><see cref="String"/> file name</param>
        /// <param name="functionName"><see cref="String"/> function name</param>
        /// <param name="message"><see cref="String"/> message</param>
        /// <param name="lineNumber"><see cref="UInt32"/> line number</param>
        public void LogError(string fileName, string functionName, string message, uint lineNumber)
        {
            Log.ErrorFormat("[{0}:{1}] {2}: {3}", fileName, lineNumber, functionName, message);
        }

        /// <summary>
        /// Warning logger
        /// </summary>
        /// <param name="fileName"><see cref="String"/> file name</param>
        /// <param name="functionName"><see cref="String"/> function name</param>
        /// <param name="message"><see cref="String"/> message</param>
        /// <param name="lineNumber"><see cref="UInt32"/> line number</param>
        public void LogWarning(string fileName, string functionName, string message, uint lineNumber)
        {
            Log.WarnFormat("[{0}:{1}] {2}: {3}", fileName, lineNumber, functionName, message);
        }

        /// <summary>
        /// Information logger
        /// </summary>
        /// <param name="fileName"><see cref="String"/> file name</param>
        /// <param name="functionName"><see cref="String"/> function name</param>
        /// <param name="message"><see cref="String"/> message</param>
        /// <param name="lineNumber"><see cref="UInt32"/> line number</param>
        public void LogInfo(string fileName, string functionName, string message, uint lineNumber)
        {
            Log.InfoFormat("[{0}:{1}] {2}: {3}", fileName, lineNumber, functionName, message);
        }

        /// <summary>
        /// Verbose logger
        /// </summary>
        /// <param name="fileName"><see cref="String"/> file name</param>
        /// <param name="functionName"><see cref="String"/> function name</param>
        /// <param name="message"><see cref="String"/> message</param>
        /// <param name="lineNumber"><see cref="UInt32"/> line number</param>
        public void LogVerbose(string fileName, string functionName, string message, uint lineNumber)
        {
            Log.DebugFormat("[{0}:{1}] {2}: {3}", fileName, lineNumber, functionName, message);
        }

        /// <summary>
        /// AOL logger
        /// </summary>
        /// <param name="fileName"><see cref="String"/> file name</param>
        /// <param name="functionName"><see cref="String"/> function name</param>
        /// <param name="message"><see cref="String"/> message</param>
        /// <param name="lineNumber"><see cref="UInt32"/> line number</param>
        public void LogAOL(string fileName, string functionName, string message, uint lineNumber)
        {
            Log.InfoFormat("[AOL][{0}:{1}] {2}: {3}", fileName, lineNumber, functionName, message);
        }
        #endregion
    }
}
