using System;
using System.Collections.Generic;
using System.Management;
using System.Reflection;
using log4net;


namespace UpdaterService.DesktopLock
{
    internal class ShellUserSettings
    {
        #region WMI Constants

        private const string WmiNamespace = @"\\localhost\root\standardcimv2\embedded";
        private const string WmiClass = "WESL_UserSetting";

        #endregion

        #region HRESULT Constants

        private const uint WBEM_S_NO_ERROR = 0;
        private const uint WBEM_E_FAILED = 0x80041001;
        private const uint WBEM_E_ALREADY_EXISTS = 0x80041019;

        #endregion

        #region Method Names

        private const string MethodSetCustomShell = "SetCustomShell";
        private const string MethodGetCustomShell = "GetCustomShell";
        private const string MethodRemoveCustomShell = "RemoveCustomShell";
        private const string MethodGetDefaultShell = "GetDefaultShell";
        private const string MethodSetDefaultShell = "SetDefaultShell";
        private const string MethodIsEnabled = "IsEnabled";
        private const string MethodSetEnabled = "SetEnabled";

        #endregion

        #region Properties

        /// <summary>
        ///     Gets or sets the SID of the user for whom to set the custom shell.
        /// </summary>
        public string Sid { get; set; }

        /// <summary>
        ///     Gets or sets the path of the shell.
        /// </summary>
        public string Shell { get; set; }

        /// <summary>
        ///     Gets or sets the list of exit codes for which an action is specified.
        /// </summary>
        public int[] CustomReturnCodes { get; set; }

        /// <summary>
        ///     Gets or sets the list of actions for the custom exit codes.
        /// </summary>
        public int[] CustomReturnCodesAction { get; set; }

        /// <summary>
        ///     Gets or sets the default action.
        /// </summary>
        public int DefaultAction { get; set; }
        #endregion
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly Lazy<ManagementClass> lazyClassObject = new Lazy<ManagementClass>(() => {
            var scope = new ManagementScope(WmiNamespace);
            scope.Connect();
            return new ManagementClass(scope.Path.Path, WmiClass, null);
        }, System.Threading.LazyThreadSafetyMode.PublicationOnly);
        
        public uint SetCustomShell(string sid, string shell, int[] customReturnCodes, int[] customReturnCodesAction, int defaultAction)
        {
            uint hr = WBEM_S_NO_ERROR;
            var input = new Dictionary<string, object>
            {
                { "Sid", sid },
                { "Shell", shell },
                { "CustomReturnCodes", customReturnCodes },
                { "CustomReturnCodesAction", customReturnCodesAction },
                { "DefaultAction", defaultAction }
            };

            try
            {
                hr = InvokeWmiMethod(MethodSetCustomShell, input, out _);
            }
            catch (ManagementException ex)
            {
                if(ex.ErrorCode == ManagementStatus.AlreadyExists)
                {
                    // The user's shell is already this one: nothing changed. Another custom shell is
                    // replaced, so success again means the shell was changed.
                    Log.Info("Got object already exist for SetCustomShell");
                    GetCustomShell(sid, out string currentShell, out _, out _, out _);
                    if (string.Equals(currentShell, shell, StringComparison.OrdinalIgnoreCase))
                    {
                        return WBEM_E_ALREADY_EXISTS;
                    }
                    return RemoveCustomShell(sid) == WBEM_S_NO_ERROR ? InvokeWmiMethod(MethodSetCustomShell, input, out _) : WBEM_E_FAILED;
                }
                Log.Error($"Error invoking WMI method {nameof(SetCustomShell)}: error code = {ex.ErrorCode} message = {ex.Message}");
                hr = WBEM_E_FAILED;
            }

            return hr;
        }

        public uint GetCustomShell(
            string sid,
            out string shell, 
            out int[] customReturnCodes, 
            out int[] customReturnCodesAction, 
            out int defaultAction)
        {
            shell = String.Empty;
            customReturnCodes = Array.Empty<int>();
            customReturnCodesAction = Array.Empty<int>();
            defaultAction = 0;

            var input = new Dictionary<string, object>() { { "Sid", sid } };
            uint hr = InvokeWmiMethod(MethodGetCustomShell, input, out ManagementBaseObject outParams);
            if (hr == WBEM_S_NO_ERROR && outParams != null)
            {
                shell = outParams["Shell"]?.ToString() ?? string.Empty;
                customReturnCodes = outParams["CustomReturnCodes"] as int[] ?? Array.Empty<int>();
                customReturnCodesAction = outParams["CustomReturnCodesAction"] as int[] ?? Array.Empty<int>();
                defaultAction = Convert.ToInt32(outParams["DefaultAction"]);
            }

            return hr;
        }

        public uint RemoveCustomShell(string sid)
        {
            uint hr = WBEM_S_NO_ERROR;
            try
            {
                var input = new Dictionary<string, object>() { { "Sid", sid } };
                hr = this.InvokeWmiMethod(MethodRemoveCustomShell, input, out _);
            }
            catch (ManagementException ex)
            {
                if(ex.ErrorCode == ManagementStatus.NotFound)
                {
                    Log.Info("Custom shell is not set");
                    return WBEM_S_NO_ERROR;
                }
                Log.Error($"Error invoking WMI method {nameof(RemoveCustomShell)}: error code = {ex.ErrorCode} message = {ex.Message}");
                hr = WBEM_E_FAILED;
            }

            return hr;
        }
    
        public uint GetDefaultShell(out string shell, out int defaultAction)
        {
            shell = string.Empty;
            defaultAction = 0;

            uint hr = InvokeWmiMethod(MethodGetDefaultShell, null, out ManagementBaseObject outParams);
            if (hr == WBEM_S_NO_ERROR && outParams != null)
            {
                shell = outParams["Shell"]?.ToString() ?? string.Empty;
                defaultAction = Convert.ToInt32(outParams["DefaultAction"]);
            }

            return hr;
        }

        public uint SetDefaultShell(string shell, int defaultAction)
        {

            var input = new Dictionary<string, object>
            {
                { "Shell", shell },
                { "DefaultAction", defaultAction }
            };
            return this.InvokeWmiMethod(MethodSetDefaultShell, input, out _);
        }

        public uint IsEnabled(out bool enabled)
        {
            enabled = false;
            uint hr = InvokeWmiMethod(MethodIsEnabled, null, out ManagementBaseObject outParams);
            if (hr == WBEM_S_NO_ERROR && outParams != null)
            {
                enabled = Convert.ToBoolean(outParams["Enabled"]);
            }

            return hr;
        }

        public uint SetEnabled(bool enabled)
        {
            var input = new Dictionary<string, object>
            {
                { "Enabled", enabled }
            };
            return this.InvokeWmiMethod(MethodSetEnabled, input, out _);
        }

        private uint InvokeWmiMethod(string methodName, Dictionary<string, object> parameters, out ManagementBaseObject outParams)
        {
            outParams = null;

            try
            {
                ManagementClass userSetting = lazyClassObject.Value;

                // Get the input parameters object for the method
                ManagementBaseObject inParams = userSetting.GetMethodParameters(methodName);

                // Fill in the input parameters, if any
                if (parameters != null)
                {
                    foreach (var kvp in parameters)
                    {
                        inParams[kvp.Key] = kvp.Value;
                    }
                }

                // Invoke the method
                outParams = userSetting.InvokeMethod(methodName, inParams, null);
                return outParams?["ReturnValue"] == null ? WBEM_S_NO_ERROR : Convert.ToUInt32(outParams["ReturnValue"]);
            }
            catch (ManagementException ex)
            {
                Log.Info($"Rethrowing Management exception to caller '{methodName}': {ex}");
                throw;
            }
            catch (Exception ex)
            {
                Log.Error($"Error invoking WMI method '{methodName}': {ex}");
                return WBEM_E_FAILED;
            }
        }
    }
}
