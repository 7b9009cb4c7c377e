/*
 * Loads a native helper library at type initialization and exposes its exported flag queries as
 * static managed methods. The static constructor runs Init, which tries up to three locations for
 * the library and then resolves every name in FeatureFlagHelperMethods to an export address,
 * stored in _functions. Each public method then follows the same path: check _isInitialized, look
 * up its pointer, wrap it in a matching unmanaged delegate, call it, and turn any failure into a
 * fixed per-method default. Because every failure falls back to a default, callers get a usable
 * value even when the library is absent, though they cannot tell that from a real answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Diagnostics;

namespace Obrotro.FeatureFlagsWrapper
{
    internal static class FeatureFlagHelper
    {
        public const string CWARegistryLocation = @"Software\Obrotro\Install\ICA Client";
        public const string CWALaunchLocation = "InstallFolder";
        public const string Receiver = "Receiver";
        /// <summary>
        /// File name of the native library; Init appends it to a caller-given folder and to the
        /// folder of the running executable.
        /// </summary>
        public const string FeatureFlagHelperDLL = "FeatureFlagHelper.dll";
        /// <summary>
        /// Registry key read by GetModulePath, first under the machine hive and then under the user
        /// hive; its values hold full library paths per process architecture.
        /// </summary>
        public const string FeatureFlagHelperPath = @"Software\Obrotro\Receiver\Modules\FeatureFlagHelper.dll";
        /// <summary>
        /// Imports LoadLibraryW. The search-path attribute only affects how kernel32 itself is
        /// resolved; the path given to this call is passed to the OS as is. It returns IntPtr.Zero
        /// on failure, which Init uses as its "not loaded yet" test.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "LoadLibraryW", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPWStr)] string lpFileName);

        /// <summary>
        /// Imports GetProcAddress with an ANSI procedure name, the only form the OS provides for
        /// export names. Init passes each enum member's name here, so the member spelling must
        /// match the export exactly, including case.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        /// <summary>
        /// Handle of the loaded library; IntPtr.Zero means no load attempt has succeeded yet, and
        /// Init checks it after each attempt to decide whether to try the next location.
        /// </summary>
        private static IntPtr _moduleHandle = IntPtr.Zero;

        /// <summary>
        /// Each member name is looked up verbatim as an export, so renaming a member changes which
        /// native function is bound. A name with no matching export is only logged during Init, and
        /// its wrapper then returns its default.
        /// </summary>
        private enum FeatureFlagHelperMethods
        {
            isAuthmanLiteEnabled,
            isLongLivedTokenEnabled,
            isConnectionLeaseEnabled,
            isIcaFileInMemoryEnabled,
            isSendNetworkInfoToCASEnabled,
            isDevicePostureEnabled,
            isSeamlessZtnaSsoEnabled,
            isCwaToSraIpcEnabled,
            isCwaToSraCloudStoreEnabled,
            isCommonGacsLibraryFlowEnabled,
            isHTTPRedirectionEnabled,
            isUserAgentControllerEnabled,
            isTokenStoringEnabled,
            isConfigAccountFromSelfServiceEnabled,
            isSoftwareRenderingEnabledforSelfService,
            isAnalyticsBufferingEnabled,
            isAccountMigrationEnabled,
            isEdgeWebviewEnabled,
            isOverLayGreyScreenRemovalEnabled,
            isJumpListSupportEnabled,
            isStartMenuActionsSupportEnabled,
            isReconnectionPromptEnabled,
            isNewLaunchExpEnabled,
            isPerformanceInstrumentationEnabled,
            isAppProtectionAntiDllInjectionEnabled,
            isAppProtectionHealthCheckerEnabled,
            isAppProtectionEventsToDirectorEnabled,
            isQuickDesktopLaunchEnabled,
            isLaunchCEBFromWSUIEnabled,
            isDesktopViewerPowerSavingEnabled,
            isNewLaunchExperienceForSFEnabled,
            isCompressedGroupsEnabled,
            isDesktopShortcutsViaWSUIEnabled,
            isQuickDesktopLaunchForSFEnabled,
            isUnifiedAuthenticationEnabled,
            isAADSSOEnabled,
            isAuthenticatedGACSSupportEnabled,
            isAuthenticatedGACSSupportForOnPremPostAuthEnabled,
            isSelfServicePerfImprovementEnabled,
            isBrowserModeForCloudEnabled,
            isOnPremFTUPerfImprovementEnabled,
            isStaLeaseFallbackEnabled,
            isLocalAppProtectionEnabled,
            isChromiumTabStyleEnabled,
            isGoNativeForCloudEnabled,
            isResumableDownloadEnabled,
            isMultiStoreGACSSupportEnabled,
            isSingleStoreHybridGACSSupportEnabled,
            isGacsHybridForBeEnabled,
            isBatchingFilesForShieldEnabled,
            isVisuallyReadyNotificationsEnabled,
            isSimplifyBeaconLogicEnabled,
            isWorkspaceRestarterEnabled,
            isConnectionStrengthIndicatorEnabled,
            isOfflineAvailabilityIndicatorEnabled,
            isSentryForLaunchFailureEnabled,
            isSentryForAmEnabled,
            isScheduledAutoUpdateEnabled,
            isDiagnosticToolAsAdminEnabled,
            isDSAuthResiliencyEnabled,
            isGatewayDNSCachingEnabled,
            isActiveUserUpdateFeatureEnabled,
            isSentryForKernelCrashEnabled,
            isSentryForClientEnabled,
            isUdtRetryThreadEnabled,
            isAudioPLCEnabled,
            isResetSSLContextOnLogonEnabled,
            isPrinterMonitoringForClientEnabled,
            isInSessionReconnectEnabled,
            isPopSurveyEnabled,
            isWebLogOffSupportEnabled,
            isUsbRestartDeviceV2Enabled,
            isNewEndPointSettingsUIEnabled,
            isNewInSessionSettingsUIEnabled,
            isNewSettingsUIEnabled,
            isHdxDirectIntelligentRoutingEnabled,
            isVdgusbnV2Enabled,
            isFeatureEnabled,
            isSentryCrashReportingEnabled,
            getFeatureFlagStringValue,
            getFeatureFlagDwordValue,
            GetUpdaterChannelingConfig,
            isSilentAutoUpdateEnabled,
            getPluginsFeatureFlagStatusForCsharp,
            GetSelectedUpdaterChannelFromLD,
            useCEBFeatureFlags,
            isAutoUpdateV2Enabled,
            isAotLogCollectionEnabled,
            IsFeatureFlagEnabled,
            GetFeatureFlagDword,
            GetFeatureFlagString,
        }

        /// <summary>
        /// Crosses the boundary as its underlying int, so FLAG_FOUND is 0 and FLAG_NOTFOUND is 1;
        /// the native side must use the same numbering, and reordering these members would swap the
        /// meaning of every status.
        /// </summary>
        private enum FEATURE_FLAG_STATUS
        {
            FLAG_FOUND,
            FLAG_NOTFOUND
        }

        /// <summary>
        /// The key is sent as a wide string and the status is passed by reference so the native
        /// call can overwrite it; the bool return uses the default four-byte Win32 BOOL marshaling.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate bool Delegate_isFeatureEnabled([MarshalAs(UnmanagedType.LPWStr), In] StringBuilder strFlagKey, ref FEATURE_FLAG_STATUS FeatureFlagStatus);
        
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool Delegate_isSentryCrashReportingEnabled([MarshalAs(UnmanagedType.Bool), In] bool isProcessImpersonationNeeded);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool Delegate_isSilentAutoUpdateEnabled([MarshalAs(UnmanagedType.Bool), In] bool isProcessImpersonationNeeded);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate int Delegate_getFeatureFlagDwordValue([MarshalAs(UnmanagedType.LPWStr), In] StringBuilder strFlagKey, ref FEATURE_FLAG_STATUS FeatureFlagStatus, [MarshalAs(UnmanagedType.Bool), In] bool isProcessImpersonationNeeded, IntPtr hSessionToken);
        
        /// <summary>
        /// Unlike the other getters, this export returns the status directly and writes the value
        /// into a caller-supplied buffer whose capacity is given by FlagValSize.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate FEATURE_FLAG_STATUS Delegate_getFeatureFlagStringValue([MarshalAs(UnmanagedType.LPWStr), In] StringBuilder strFlagKey, [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder strFlagVal, int FlagValSize);
        
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int Delegate_GetUpdaterChannelingConfig([MarshalAs(UnmanagedType.Bool), In] bool isProcessImpersonationNeeded);

        /// <summary>
        /// The id strings go in as an array of wide-string pointers, and the [Out] bool array is
        /// copied back into the managed array after the call, which is how
        /// GetPluginsFeatureFlagStatus receives per-plugin results.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void Delegate_getPluginsFeatureFlagStatusForCsharp(int pluginCount, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr), In] string[] pluginIds, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Bool), Out] bool[] pluginStatus, [MarshalAs(UnmanagedType.Bool), In] bool isProcessImpersonationNeeded);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int Delegate_GetSelectedUpdaterChannelFromLD([MarshalAs(UnmanagedType.Bool), In] bool isProcessImpersonationNeeded);
        
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void Delegate_useCEBFeatureFlags();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool Delegate_isAutoUpdateV2Enabled([MarshalAs(UnmanagedType.Bool), In] bool isProcessImpersonationNeeded);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool Delegate_isAotLogCollectionEnabled([MarshalAs(UnmanagedType.Bool)] bool isProcessImpersonationNeeded, IntPtr hSessionToken);

        /// <summary>
        /// Takes the flag name as a plain string rather than a StringBuilder, together with an
        /// impersonation switch and a session token handle that are forwarded unchanged.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate bool Delegate_IsFeatureFlagEnabled([MarshalAs(UnmanagedType.LPWStr), In] string flagName, [MarshalAs(UnmanagedType.Bool)] bool bIsProcessImpersonationNeeded, IntPtr hSessionToken);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate uint Delegate_GetFeatureFlagDword([MarshalAs(UnmanagedType.LPWStr), In] string flagName, [MarshalAs(UnmanagedType.Bool)] bool bIsProcessImpersonationNeeded, IntPtr hSessionToken);

        /// <summary>
        /// The int return is a result code; GetFeatureFlagString treats 0 as success and only then
        /// reads the buffer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate int Delegate_GetFeatureFlagString([MarshalAs(UnmanagedType.LPWStr), In] string flagName, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pstrFlagValue, int iFlagValueBuffSize, [MarshalAs(UnmanagedType.Bool)] bool bIsProcessImpersonationNeeded, IntPtr hSessionToken);
        
        /// <summary>
        /// Signature shared by every simple flag export: no arguments and a BOOL result. Any export
        /// called through StandardCallHelper must really have this shape, since the delegate is
        /// built from the raw pointer without any signature check.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool StandardDelegate();
        
        /// <summary>
        /// Maps each resolved method to its export address; it is filled only inside Init and only
        /// read afterwards, so a key that is absent here means the export was not found.
        /// </summary>
        private static readonly Dictionary<FeatureFlagHelperMethods, IntPtr> _functions = new();
        /// <summary>
        /// Set only after a library loads and the export scan finishes; every public method checks
        /// it first and returns its default while it is false.
        /// </summary>
        private static bool _isInitialized = false;

        /// <summary>
        /// The runtime runs a static constructor once, before first use of the class, so the
        /// library is loaded exactly once per process. Init is private and has no other caller, so
        /// a failed load is not retried.
        /// </summary>
        static FeatureFlagHelper()
        {
            Init();
        }

        /// <summary>
        /// Reads the value named valueName (an architecture label from GetModulePathName) and
        /// returns it, or an empty string when the key, the value or the read is missing or fails.
        /// </summary>
        private static string GetModulePath(string valueName)
        {
            string val = string.Empty;
            string path = string.Empty;
            RegistryKey? rkey = null;
            try
            {
                // The machine-wide key is tried first; the user key is consulted only when the
                // machine key does not exist at all, not when it exists but lacks the requested
                // value.
                rkey = Registry.LocalMachine.OpenSubKey(FeatureFlagHelperPath);
                if (rkey == null)
                {
                    rkey = Registry.CurrentUser.OpenSubKey(FeatureFlagHelperPath);
                }
                // GetValue returns val, the empty string, when the value is missing, and the
                // null-coalescing covers a missing key. A non-string registry value makes the cast
                // throw, which the catch turns into an empty path.
                path = (string)(rkey?.GetValue(valueName, val) ?? val);
                if (String.IsNullOrEmpty(path))
                {
                    Trace.WriteLine("ERROR: Couldn't read FeatureFlagHelper dll registry path");
                }
            }
            catch 
            {
                // Any registry exception, such as a denied read or a non-string value, is reduced
                // to an empty path so Init simply skips this location.
                path = val;
                Trace.WriteLine("ERROR: Couldn't read FeatureFlagHelper dll registry path due to exception");
            }
            finally
            {
                // Runs on every path, including the exception path, so an opened key is always
                // released.
                rkey?.Close();
            }
            return path;
        }

        /// <summary>
        /// Maps the process architecture to the registry value name holding the matching library
        /// path. Only X64 and Arm64 get their own names; every other architecture, including 32-bit
        /// Arm, falls back to "X86".
        /// </summary>
        private static string GetModulePathName()
        {
            string modulePathVersion;
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.X64:
                    modulePathVersion = "X64";
                    break;
                case Architecture.Arm64:
                    modulePathVersion = "ARM64";
                    break;
                default:
                    modulePathVersion = "X86";
                    break;
            }
            return modulePathVersion;
        }

        /// <summary>
        /// Tries three locations in order and stops at the first successful load: the folder in
        /// path, the executable's own folder, then the full path from the registry. It returns true
        /// when a library is loaded, even if some exports are missing, and false on load failure or
        /// any exception.
        /// </summary>
        private static bool Init(string path = "")
        {
            try
            {
                // Makes repeated calls cheap and keeps the export table from being rebuilt once
                // loading has succeeded.
                if (_isInitialized)
                {
                    return true;
                }

                // The static constructor calls Init with the empty default, so in practice this
                // branch is skipped and the search starts with the executable's folder.
                if (!string.IsNullOrEmpty(path))
                {
                    _moduleHandle = LoadLibrary(Path.Combine(path, FeatureFlagHelperDLL));
                }

                if (_moduleHandle == IntPtr.Zero)
                {
                    using Process proc = Process.GetCurrentProcess();
                    // MainModule can be null or its FileName empty, in which case this location is
                    // skipped instead of loading a bare file name.
                    string currentDirectory = proc.MainModule?.FileName ?? string.Empty;
                    if (!string.IsNullOrEmpty(currentDirectory))
                    {
                        // Strips the executable name to get its folder, e.g. a file
                        // C:\App\bin\client.exe gives C:\App\bin, and then
                        // C:\App\bin\FeatureFlagHelper.dll is tried.
                        currentDirectory = Path.GetDirectoryName(currentDirectory) ?? string.Empty;
                    }
                    if (!string.IsNullOrEmpty(currentDirectory))
                    {
                        currentDirectory = Path.Combine(currentDirectory, FeatureFlagHelperDLL);
                        _moduleHandle = LoadLibrary(currentDirectory);
                    }
                }

                if (_moduleHandle == IntPtr.Zero)
                {
                    // Unlike the other two attempts, the registry value is passed to LoadLibrary
                    // as is, so it must contain the full path to the library file, not just a
                    // folder.
                    string modulePath = GetModulePath(GetModulePathName());
                    if (!string.IsNullOrEmpty(modulePath))
                    {
                        _moduleHandle = LoadLibrary(modulePath);
                    }
                }

                // All three locations failed; _isInitialized stays false, so every public method
                // returns its default for the rest of the process.
                if (_moduleHandle == IntPtr.Zero)
                {
                    Trace.WriteLine("ERROR: FeatureFlagHelper.dll could not be loaded.");
                    return false;
                }

                if (_moduleHandle != IntPtr.Zero)
                {
                    // Enum.GetValues yields every member, so each name in FeatureFlagHelperMethods
                    // is looked up once here; adding a member is enough to make it resolvable.
                    foreach (FeatureFlagHelperMethods methodName in Enum.GetValues(typeof(FeatureFlagHelperMethods)))
                    {
                        IntPtr fnPtr = GetProcAddress(_moduleHandle, methodName.ToString());
                        if (fnPtr == IntPtr.Zero)
                        {
                            Trace.WriteLine($"ERROR: Function {methodName} not found in {FeatureFlagHelperDLL}.");
                            // A missing export is logged and skipped rather than failing Init, so
                            // the other flags keep working and only that wrapper falls back to its
                            // default.
                            continue;
                        }

                        _functions[methodName] = fnPtr;
                    }

                    // Set only after the whole scan, so no method can read _functions while it is
                    // still being filled.
                    _isInitialized = true;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR: Exception occurred while loading feature flag handlers: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Shared path for every parameterless bool flag: initialization check, pointer lookup,
        /// delegate creation, call. Any failure, or an exception thrown while marshaling or
        /// calling, yields defaultValue instead of throwing to the caller.
        /// </summary>
        private static bool StandardCallHelper(FeatureFlagHelperMethods method, bool defaultValue = false)
        {
            try
            {
                if (!_isInitialized)
                {
                    Trace.TraceError("FeatureFlagHelper is not initialized.");
                    return defaultValue;
                }

                if (!_functions.TryGetValue(method, out IntPtr ptr))
                {
                    Trace.TraceError($"Function pointer for {method} was not found.");
                    return defaultValue;
                }

                // Builds a new delegate from the raw pointer on each call; no signature check is
                // possible, so the export must really take no arguments and return BOOL.
                StandardDelegate? func = Marshal.GetDelegateForFunctionPointer<StandardDelegate>(ptr);
                if (func == null)
                {
                    Trace.TraceError($"Failed to get delegate for {method}.");
                    return defaultValue;
                }

                // A successful call returns the native answer even when it differs from
                // defaultValue; the default only matters on failure.
                return func();
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception while trying to execute function {method}: {ex}");
            }

            return defaultValue;
        }

        /// <summary>
        /// This group of flags passes true, so they read as enabled when the library or export is
        /// unavailable; wrappers with no second argument use the helper's false default.
        /// </summary>
        public static bool isAuthmanLiteEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isAuthmanLiteEnabled, true);
        }
        
        public static bool isLongLivedTokenEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isLongLivedTokenEnabled, true);
        }

        public static bool isConnectionLeaseEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isConnectionLeaseEnabled, true);
        }

        /// <summary>
        /// Uses the helper's implicit false default, so an unavailable library reports this flag as
        /// disabled.
        /// </summary>
        public static bool isIcaFileInMemoryEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isIcaFileInMemoryEnabled);
        }

        public static bool isSendNetworkInfoToCASEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isSendNetworkInfoToCASEnabled);
        }

        public static bool isDevicePostureEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isDevicePostureEnabled);
        }
        
        public static bool isSeamlessZtnaSsoEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isSeamlessZtnaSsoEnabled);
        }

        public static bool isCwaToSraIpcEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isCwaToSraIpcEnabled);
        }

        public static bool isCwaToSraCloudStoreEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isCwaToSraCloudStoreEnabled);
        }

        public static bool isCommonGacsLibraryFlowEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isCommonGacsLibraryFlowEnabled);
        }

        public static bool isHTTPRedirectionEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isHTTPRedirectionEnabled, true);
        }

        public static bool isUserAgentControllerEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isUserAgentControllerEnabled, true);
        }

        public static bool isTokenStoringEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isTokenStoringEnabled, true);
        }

        public static bool isConfigAccountFromSelfServiceEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isConfigAccountFromSelfServiceEnabled, true);
        }

        public static bool isSoftwareRenderingEnabledforSelfService()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isSoftwareRenderingEnabledforSelfService);
        }
        
        public static bool isAnalyticsBufferingEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isAnalyticsBufferingEnabled, true);
        }
        
        public static bool isAccountMigrationEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isAccountMigrationEnabled);
        }

        public static bool isEdgeWebviewEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isEdgeWebviewEnabled, true);
        }
        
        public static bool isOverLayGreyScreenRemovalEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isOverLayGreyScreenRemovalEnabled, true);
        }

        public static bool isJumpListSupportEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isJumpListSupportEnabled);
        }

        public static bool isStartMenuActionsSupportEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isStartMenuActionsSupportEnabled);
        }

        public static bool isReconnectionPromptEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isReconnectionPromptEnabled);
        }

        public static bool isNewLaunchExpEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isNewLaunchExpEnabled);
        }
        
        public static bool isPerformanceInstrumentationEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isPerformanceInstrumentationEnabled);
        }
        
        public static bool isAppProtectionAntiDllInjectionEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isAppProtectionAntiDllInjectionEnabled);
        }
        
        public static bool isAppProtectionHealthCheckerEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isAppProtectionHealthCheckerEnabled, true);
        }
        
        public static bool isAppProtectionEventsToDirectorEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isAppProtectionEventsToDirectorEnabled, true);
        }

        public static bool isQuickDesktopLaunchEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isQuickDesktopLaunchEnabled);
        }
        
        public static bool isLaunchCEBFromWSUIEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isLaunchCEBFromWSUIEnabled, false);
        }
        
        public static bool isDesktopViewerPowerSavingEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isDesktopViewerPowerSavingEnabled, false);
        }
        
        public static bool isNewLaunchExperienceForSFEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isNewLaunchExperienceForSFEnabled, false);
        }
        
        public static bool isCompressedGroupsEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isCompressedGroupsEnabled, false);
        }
        
        public static bool isDesktopShortcutsViaWSUIEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isDesktopShortcutsViaWSUIEnabled, false);
        }
        
        public static bool isQuickDesktopLaunchForSFEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isQuickDesktopLaunchForSFEnabled, false);
        }
        
        public static bool isUnifiedAuthenticationEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isUnifiedAuthenticationEnabled, false);
        }

        public static bool isAADSSOEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isAADSSOEnabled, false);
        }
        
        public static bool isAuthenticatedGACSSupportEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isAuthenticatedGACSSupportEnabled, false);
        }

        public static bool isAuthenticatedGACSSupportForOnPremPostAuthEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isAuthenticatedGACSSupportForOnPremPostAuthEnabled, false);
        }
        
        public static bool isSelfServicePerfImprovementEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isSelfServicePerfImprovementEnabled, false);
        }
        
        public static bool isBrowserModeForCloudEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isBrowserModeForCloudEnabled, false);
        }

        public static bool isOnPremFTUPerfImprovementEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isOnPremFTUPerfImprovementEnabled, false);
        }
        
        public static bool isStaLeaseFallbackEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isStaLeaseFallbackEnabled, false);
        }
        
        public static bool isLocalAppProtectionEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isLocalAppProtectionEnabled, false);
        }

        public static bool isChromiumTabStyleEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isChromiumTabStyleEnabled, false);
        }

        /// <summary>
        /// Defaults to true, like the indicator, restarter and most of the crash-reporting wrappers
        /// further down, which all report enabled when the native call cannot be made.
        /// </summary>
        public static bool isGoNativeForCloudEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isGoNativeForCloudEnabled, true);
        }

        public static bool isResumableDownloadEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isResumableDownloadEnabled, true);
        }

        public static bool isMultiStoreGACSSupportEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isMultiStoreGACSSupportEnabled, false);
        }

        public static bool isSingleStoreHybridGACSSupportEnabled()
        {
             return StandardCallHelper(FeatureFlagHelperMethods.isSingleStoreHybridGACSSupportEnabled, false);
        }

        public static bool isGacsHybridForBeEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isGacsHybridForBeEnabled, false);
        }
        
        public static bool isBatchingFilesForShieldEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isBatchingFilesForShieldEnabled, false);
        }

        public static bool isVisuallyReadyNotificationsEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isVisuallyReadyNotificationsEnabled, false);
        }
            
        public static bool isSimplifyBeaconLogicEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isSimplifyBeaconLogicEnabled, false);
        }
        
        public static bool isWorkspaceRestarterEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isWorkspaceRestarterEnabled, true);
        }
        
        public static bool isConnectionStrengthIndicatorEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isConnectionStrengthIndicatorEnabled, true);
        }

        public static bool isOfflineAvailabilityIndicatorEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isOfflineAvailabilityIndicatorEnabled, true);
        }

        public static bool isSentryForLaunchFailureEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isSentryForLaunchFailureEnabled, true);
        }

        public static bool isSentryForAmEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isSentryForAmEnabled, true);
        }

        /// <summary>
        /// Same guarded call path as StandardCallHelper, but with its own delegate because the
        /// export takes the impersonation switch as an argument.
        /// </summary>
        public static bool isSentryCrashReportingEnabled(bool isProcessImpersonationNeeded = false)
        {
            FeatureFlagHelperMethods method = FeatureFlagHelperMethods.isSentryCrashReportingEnabled;
            // Default value is set to true as we would always send Crash Reports unless we have an LD Feature Flag set to false
            bool defaultValue = true;
            
            try
            {
                if (!_isInitialized)
                {
                    Trace.TraceError("FeatureFlagHelper is not initialized.");
                    return defaultValue;
                }

                if (!_functions.TryGetValue(method, out IntPtr ptr))
                {
                    Trace.TraceError($"Function pointer for {method} was not found.");
                    return defaultValue;
                }

                Delegate_isSentryCrashReportingEnabled? func = Marshal.GetDelegateForFunctionPointer<Delegate_isSentryCrashReportingEnabled>(ptr);
                if (func == null)
                {
                    Trace.TraceError($"Failed to get delegate for {method}.");
                    return defaultValue;
                }

                // The impersonation switch is forwarded unchanged; the result reflects the native
                // answer, while any failure above returns true.
                return func(isProcessImpersonationNeeded);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception while trying to execute function {method}: {ex}");
            }

            return defaultValue;
        }

        public static bool isScheduledAutoUpdateEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isScheduledAutoUpdateEnabled, false);
        }

        public static bool isDiagnosticToolAsAdminEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isDiagnosticToolAsAdminEnabled, false);
        }
        
        public static bool isDSAuthResiliencyEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isDSAuthResiliencyEnabled);
        }

        public static bool isGatewayDNSCachingEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isGatewayDNSCachingEnabled, true);
        }
        
        public static bool isActiveUserUpdateFeatureEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isActiveUserUpdateFeatureEnabled, true);
        }

        public static bool isSentryForKernelCrashEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isSentryForKernelCrashEnabled, true);
        }

        public static bool isSentryForClientEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isSentryForClientEnabled, true);
        }
        
        public static bool isUdtRetryThreadEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isUdtRetryThreadEnabled, true);
        }
        
        public static bool isAudioPLCEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isAudioPLCEnabled, true);
        }

        public static bool isResetSSLContextOnLogonEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isResetSSLContextOnLogonEnabled, false);
        }

        public static bool isPrinterMonitoringForClientEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isPrinterMonitoringForClientEnabled, true);
        }

        public static bool isInSessionReconnectEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isInSessionReconnectEnabled, false);
        }

        public static bool isPopSurveyEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isPopSurveyEnabled, false);
        }

        public static bool isWebLogOffSupportEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isWebLogOffSupportEnabled, true);
        }
        
        public static bool isUsbRestartDeviceV2Enabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isUsbRestartDeviceV2Enabled, false);
        }

        public static bool isNewEndPointSettingsUIEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isNewEndPointSettingsUIEnabled, false);
        }

        public static bool isNewInSessionSettingsUIEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isNewInSessionSettingsUIEnabled, false);
        }

        public static bool isNewSettingsUIEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isNewSettingsUIEnabled, false);
        }

        public static bool isHdxDirectIntelligentRoutingEnabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isHdxDirectIntelligentRoutingEnabled, false);
        }

        public static bool isVdgusbnV2Enabled()
        {
            return StandardCallHelper(FeatureFlagHelperMethods.isVdgusbnV2Enabled, false);
        }

        /// <summary>
        /// Looks up a flag by key and reports through found whether the native side had it. The
        /// return value and found are separate: for example, a return of false with found false
        /// means the key was not found, while false with found true means the flag exists and is
        /// off.
        /// </summary>
        public static bool isFeatureEnabled(string strFeatureKey, ref bool found)
        {
            FeatureFlagHelperMethods method = FeatureFlagHelperMethods.isFeatureEnabled;
            bool defaultValue = false;

            // Cleared before any check, so every early return and the exception path report the
            // flag as not found.
            found = false;
            try
            {
                if (!_isInitialized)
                {
                    Trace.TraceError("FeatureFlagHelper is not initialized.");
                    return defaultValue;
                }

                if (!_functions.TryGetValue(method, out IntPtr ptr))
                {
                    Trace.TraceError($"Function pointer for {method} was not found.");
                    return defaultValue;
                }

                Delegate_isFeatureEnabled? func = Marshal.GetDelegateForFunctionPointer<Delegate_isFeatureEnabled>(ptr);
                if (func == null)
                {
                    Trace.TraceError($"Failed to get delegate for {method}.");
                    return defaultValue;
                }

                // Starts as FLAG_NOTFOUND so found stays false if the native call leaves the
                // status untouched.
                FEATURE_FLAG_STATUS stat = FEATURE_FLAG_STATUS.FLAG_NOTFOUND;
                bool res =  func(new StringBuilder(strFeatureKey), ref stat);
                // The native bool result is returned even when the status is FLAG_NOTFOUND, so
                // callers should check found before trusting it.
                found = stat == FEATURE_FLAG_STATUS.FLAG_FOUND;
                return res;
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception while trying to execute function {method}: {ex}");
            }

            return defaultValue;
        }

        // This API to get feature flag string value from LD or default value,
        // if some thing goes wrong or not found in LD, returns String.Empty
        public static string getFeatureFlagStringValue(string strFeatureKey, ref bool found)
        {
            FeatureFlagHelperMethods method = FeatureFlagHelperMethods.getFeatureFlagStringValue;
            string defaultValue = String.Empty;

            found = false;
            try
            {
                if (!_isInitialized)
                {
                    Trace.TraceError("FeatureFlagHelper is not initialized.");
                    return defaultValue;
                }

                if (!_functions.TryGetValue(method, out IntPtr ptr))
                {
                    Trace.TraceError($"Function pointer for {method} was not found.");
                    return defaultValue;
                }

                Delegate_getFeatureFlagStringValue? func = Marshal.GetDelegateForFunctionPointer<Delegate_getFeatureFlagStringValue>(ptr);
                if (func == null)
                {
                    Trace.TraceError($"Failed to get delegate for {method}.");
                    return defaultValue;
                }

                // Fixed capacity of the value buffer, also passed to the native call as the size
                // limit it may write.
                const int MaxFeatureFlagSize = 256;
                var flagKey = new StringBuilder(strFeatureKey);
                StringBuilder flagValue = new (MaxFeatureFlagSize);

                // The key is copied into a StringBuilder to match the delegate's marshaling; found
                // is set only from the returned status.
                found = (func(flagKey, flagValue, MaxFeatureFlagSize) == FEATURE_FLAG_STATUS.FLAG_FOUND);
                // The buffer text is returned whether or not the status was FLAG_FOUND, so found,
                // not an empty result, is the reliable sign of a missing flag.
                return flagValue.ToString();
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception while trying to execute function {method}: {ex}");
            }
            return defaultValue;
        }

        // This API to get feature flag dword value from LD or default value,
        // if some thing goes wrong or not found in LD, returns Zero(0)
        public static int getFeatureFlagDwordValue(string strFeatureKey, ref bool found, 
            bool isProcessImpersonationNeeded = false, IntPtr hSessionToken = default)
        {
            FeatureFlagHelperMethods method = FeatureFlagHelperMethods.getFeatureFlagDwordValue;
            int defaultValue = 0;

            found = false;
            try
            {
                if (!_isInitialized)
                {
                    Trace.TraceError("FeatureFlagHelper is not initialized.");
                    return defaultValue;
                }

                if (!_functions.TryGetValue(method, out IntPtr ptr))
                {
                    Trace.TraceError($"Function pointer for {method} was not found.");
                    return defaultValue;
                }

                Delegate_getFeatureFlagDwordValue? func = Marshal.GetDelegateForFunctionPointer<Delegate_getFeatureFlagDwordValue>(ptr);
                if (func == null)
                {
                    Trace.TraceError($"Failed to get delegate for {method}.");
                    return defaultValue;
                }

                // Status starts as FLAG_NOTFOUND so found stays false unless the native call
                // writes FLAG_FOUND; hSessionToken defaults to IntPtr.Zero when not given.
                var flagKey = new StringBuilder(strFeatureKey);
                FEATURE_FLAG_STATUS status = FEATURE_FLAG_STATUS.FLAG_NOTFOUND;
                // The returned int is passed back even when the flag was not found, so found is
                // what distinguishes a real 0 from an absent flag.
                int flagValue = func(flagKey, ref status, isProcessImpersonationNeeded, hSessionToken);
                found = (status == FEATURE_FLAG_STATUS.FLAG_FOUND);

                return flagValue;
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception while trying to execute function {method}: {ex}");
            }
            return defaultValue;
        }

        // This API to get Updater Channeling and Eligibility WAQS information like selected channel and is eligible for WaQS.
        // returns Zero(0) if something goes wrong
        public static int GetUpdaterChannelingConfig(bool isProcessImpersonationNeeded = false)
        {
            // Same guarded call path as the other wrappers; failures return 0, which callers
            // cannot tell apart from a native result of 0.
            FeatureFlagHelperMethods method = FeatureFlagHelperMethods.GetUpdaterChannelingConfig;
            int defaultValue = 0;
            try
            {
                if (!_isInitialized)
                {
                    Trace.TraceError("FeatureFlagHelper is not initialized.");
                    return defaultValue;
                }

                if (!_functions.TryGetValue(method, out IntPtr ptr))
                {
                    Trace.TraceError($"Function pointer for {method} was not found.");
                    return defaultValue;
                }

                Delegate_GetUpdaterChannelingConfig? func = Marshal.GetDelegateForFunctionPointer<Delegate_GetUpdaterChannelingConfig>(ptr);
                if (func == null)
                {
                    Trace.TraceError($"Failed to get delegate for {method}.");
                    return defaultValue;
                }

                return func(isProcessImpersonationNeeded);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception while trying to execute function {method}: {ex}");
            }

            return defaultValue;
        }

        /// <summary>
        /// Same guarded call path, with its own delegate taking the impersonation switch; failures
        /// return false.
        /// </summary>
        public static bool isSilentAutoUpdateEnabled(bool isProcessImpersonationNeeded = false)
        {
            FeatureFlagHelperMethods method = FeatureFlagHelperMethods.isSilentAutoUpdateEnabled;
            // Default value is set to false as we would always continue asking user to upgrade unless LD Flags is set.
            bool defaultValue = false;
            
            try
            {
                if (!_isInitialized)
                {
                    Trace.TraceError("FeatureFlagHelper is not initialized.");
                    return defaultValue;
                }

                if (!_functions.TryGetValue(method, out IntPtr ptr))
                {
                    Trace.TraceError($"Function pointer for {method} was not found.");
                    return defaultValue;
                }

                Delegate_isSilentAutoUpdateEnabled? func = Marshal.GetDelegateForFunctionPointer<Delegate_isSilentAutoUpdateEnabled>(ptr);
                if (func == null)
                {
                    Trace.TraceError($"Failed to get delegate for {method}.");
                    return defaultValue;
                }

                return func(isProcessImpersonationNeeded);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception while trying to execute function {method}: {ex}");
            }

            return defaultValue;
        }

        /// <summary>
        /// Replaces the caller's dictionary rather than merging into it. The new map starts with
        /// every id set to true, and each entry is then overwritten with the native result in the
        /// same order as pluginIds. For example, ids ["a","b"] with native results [true,false]
        /// give {a:true, b:false}. Impersonation defaults to true here, unlike the other wrappers.
        /// </summary>
        public static void GetPluginsFeatureFlagStatus(List<string> pluginIds, ref Dictionary<string, bool> dictOfPlugins, bool isProcessImpersonationNeeded = true)
        {
            const FeatureFlagHelperMethods method = FeatureFlagHelperMethods.getPluginsFeatureFlagStatusForCsharp;

            // A null or empty list leaves the caller with a new empty dictionary and skips the
            // native call entirely.
            if (pluginIds == null || pluginIds.Count == 0)
            {
                Trace.TraceError($"No plugin Ids were provided to {method}.");
                dictOfPlugins = new Dictionary<string, bool>();
                return;
            }

            // By default, assume that if no LD Feature Flags are present, plugins are enabled
            var defaultPlugins = pluginIds.ToDictionary(pluginId => pluginId, pluginId => true);
            // ToDictionary above runs outside the try block, so duplicate or null ids make it
            // throw to the caller before this assignment. Once assigned, every later early return
            // leaves all plugins marked enabled.
            dictOfPlugins = defaultPlugins;
            
            try
            {
                if (!_isInitialized)
                {
                    Trace.TraceError("FeatureFlagHelper is not initialized.");
                    return;
                }

                if (!_functions.TryGetValue(method, out IntPtr ptr))
                {
                    Trace.TraceError($"Function pointer for {method} was not found.");
                    return;
                }

                Delegate_getPluginsFeatureFlagStatusForCsharp? func = Marshal.GetDelegateForFunctionPointer<Delegate_getPluginsFeatureFlagStatusForCsharp>(ptr);
                if (func == null)
                {
                    Trace.TraceError($"Failed to get delegate for {method}.");
                    return;
                }

                // The count is passed explicitly because the native side only receives raw arrays;
                // the result array is sized to match so index i lines up with pluginIds[i].
                var pluginCount = pluginIds.Count;
                var isPluginEnabledArray = new bool[pluginCount];

                // ToArray gives the marshaler a contiguous copy of the ids; after the call
                // isPluginEnabledArray holds the values copied back through the [Out] parameter.
                func(pluginCount, pluginIds.ToArray(), isPluginEnabledArray, isProcessImpersonationNeeded);

                // Convert back from array to Dictionary
                for (var i = 0; i < pluginCount; ++i)
                {
                    var pluginId = pluginIds[i];
                    var isPluginEnabled = isPluginEnabledArray[i];

                    // Writes into the same dictionary object the caller now holds, turning each
                    // default true into the native answer for that id.
                    dictOfPlugins[pluginId] = isPluginEnabled;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception while trying to execute function {method}: {ex}");
                dictOfPlugins = defaultPlugins;
            }
        }
        
        /// <summary>
        /// Follows the same guarded call path; its fallback is 1 rather than 0, so a failure here
        /// returns 1.
        /// </summary>
        public static int GetSelectedUpdaterChannelFromLD(bool isProcessImpersonationNeeded = false)
        {
            FeatureFlagHelperMethods method = FeatureFlagHelperMethods.GetSelectedUpdaterChannelFromLD;
            int defaultValue = 1;
            try
            {
                if (!_isInitialized)
                {
                    Trace.TraceError("FeatureFlagHelper is not initialized.");
                    return defaultValue;
                }

                if (!_functions.TryGetValue(method, out IntPtr ptr))
                {
                    Trace.TraceError($"Function pointer for {method} was not found.");
                    return defaultValue;
                }

                Delegate_GetSelectedUpdaterChannelFromLD? func = Marshal.GetDelegateForFunctionPointer<Delegate_GetSelectedUpdaterChannelFromLD>(ptr);
                if (func == null)
                {
                    Trace.TraceError($"Failed to get delegate for {method}.");
                    return defaultValue;
                }

                return func(isProcessImpersonationNeeded);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception while trying to execute function {method}: {ex}");
            }

            return defaultValue;
        }
        
        /// <summary>
        /// Takes no arguments and returns nothing, so a failure is only visible in the trace
        /// output; callers get no signal whether the native call ran.
        /// </summary>
        public static void useCEBFeatureFlags()
        {
            FeatureFlagHelperMethods method = FeatureFlagHelperMethods.useCEBFeatureFlags;
            try
            {
                if (!_isInitialized)
                {
                    Trace.TraceError("FeatureFlagHelper is not initialized.");
                    return;
                }

                if (!_functions.TryGetValue(method, out IntPtr ptr))
                {
                    Trace.TraceError($"Function pointer for {method} was not found.");
                    return;
                }

                Delegate_useCEBFeatureFlags? func = Marshal.GetDelegateForFunctionPointer<Delegate_useCEBFeatureFlags>(ptr);
                if (func == null)
                {
                    Trace.TraceError($"Failed to get delegate for {method}.");
                    return;
                }

                // Runs the native export for its side effect alone; nothing is read back.
                func();
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception while trying to execute function {method}: {ex}");
            }
        }

        /// <summary>
        /// Same guarded path with an impersonation argument; failures return false.
        /// </summary>
        public static bool isAutoUpdateV2Enabled(bool isProcessImpersonationNeeded = false)
        {
            FeatureFlagHelperMethods method = FeatureFlagHelperMethods.isAutoUpdateV2Enabled;
            // Default value is set to false as we would always continue with autoUpdate v1 unless LD Flags is set.
            bool defaultValue = false;
            
            try
            {
                if (!_isInitialized)
                {
                    Trace.TraceError("FeatureFlagHelper is not initialized.");
                    return defaultValue;
                }

                if (!_functions.TryGetValue(method, out IntPtr ptr))
                {
                    Trace.TraceError($"Function pointer for {method} was not found.");
                    return defaultValue;
                }

                Delegate_isAutoUpdateV2Enabled? func = Marshal.GetDelegateForFunctionPointer<Delegate_isAutoUpdateV2Enabled>(ptr);
                if (func == null)
                {
                    Trace.TraceError($"Failed to get delegate for {method}.");
                    return defaultValue;
                }

                return func(isProcessImpersonationNeeded);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception while trying to execute function {method}: {ex}");
            }

            return defaultValue;
        }
        
        /// <summary>
        /// Forwards both the impersonation switch and the session token; IntPtr.Zero is passed when
        /// no token is given. Any failure returns false.
        /// </summary>
        public static bool isAotLogCollectionEnabled(bool isProcessImpersonationNeeded = false, IntPtr hSessionToken= default)
        {
            FeatureFlagHelperMethods method = FeatureFlagHelperMethods.isAotLogCollectionEnabled;
            bool defaultValue = false;
            
            try
            {
                if (!_isInitialized)
                {
                    Trace.TraceError("FeatureFlagHelper is not initialized.");
                    return defaultValue;
                }

                if (!_functions.TryGetValue(method, out IntPtr ptr))
                {
                    Trace.TraceError($"Function pointer for {method} was not found.");
                    return defaultValue;
                }

                Delegate_isAotLogCollectionEnabled? func = Marshal.GetDelegateForFunctionPointer<Delegate_isAotLogCollectionEnabled>(ptr);
                if (func == null)
                {
                    Trace.TraceError($"Failed to get delegate for {method}.");
                    return defaultValue;
                }

                return func(isProcessImpersonationNeeded, hSessionToken);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception while trying to execute function {method}: {ex}");
            }

            return defaultValue;
        }

        /// <summary>
        /// Generic bool lookup by flag name with impersonation and session token; there is no found
        /// output, so a missing flag and a disabled one both come back as the native result, or as
        /// false on failure.
        /// </summary>
        public static bool IsFeatureFlagEnabled(string flagName, bool bIsProcessImpersonationNeeded = false,
            IntPtr hSessionToken = default)
        {
            var method = FeatureFlagHelperMethods.IsFeatureFlagEnabled;
            var defaultValue = false;
            try
            {
                if (!_isInitialized)
                {
                    Trace.TraceError("FeatureFlagHelper is not initialized.");
                    return defaultValue;
                }

                if (!_functions.TryGetValue(method, out var ptr))
                {
                    Trace.TraceError($"Function pointer for {method} was not found.");
                    return defaultValue;
                }

                var func = Marshal.GetDelegateForFunctionPointer<Delegate_IsFeatureFlagEnabled>(ptr);
                if (func == null)
                {
                    Trace.TraceError($"Failed to get delegate for {method}.");
                    return defaultValue;
                }

                // The flag name is marshaled directly as a wide string, unlike the older lookups
                // above that wrap the key in a StringBuilder.
                return func(flagName, bIsProcessImpersonationNeeded, hSessionToken);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception while trying to execute function {method}: {ex}");
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns the flag as an unsigned value; 0 comes back on any failure, as well as for a
        /// flag whose native value is 0.
        /// </summary>
        public static uint GetFeatureFlagDword(string flagName, bool bIsProcessImpersonationNeeded = false,
            IntPtr hSessionToken = default)
        {
            var method = FeatureFlagHelperMethods.GetFeatureFlagDword;
            uint defaultValue = 0;
            try
            {
                if (!_isInitialized)
                {
                    Trace.TraceError("FeatureFlagHelper is not initialized.");
                    return defaultValue;
                }

                if (!_functions.TryGetValue(method, out var ptr))
                {
                    Trace.TraceError($"Function pointer for {method} was not found.");
                    return defaultValue;
                }

                var func = Marshal.GetDelegateForFunctionPointer<Delegate_GetFeatureFlagDword>(ptr);
                if (func == null)
                {
                    Trace.TraceError($"Failed to get delegate for {method}.");
                    return defaultValue;
                }

                return func(flagName, bIsProcessImpersonationNeeded, hSessionToken);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception while trying to execute function {method}: {ex}");
            }

            return defaultValue;
        }

        /// <summary>
        /// Reads a string flag into a buffer of bufferSize characters, 260 by default, and returns
        /// it only when the native call reports 0. A negative bufferSize makes the StringBuilder
        /// constructor throw, which the catch turns into an empty result.
        /// </summary>
        public static string GetFeatureFlagString(string flagName, int bufferSize = 260, bool isProcessImpersonationNeeded = false, IntPtr hSessionToken = default)
        {
            var method = FeatureFlagHelperMethods.GetFeatureFlagString;
            string defaultValue = string.Empty;
            try
            {
                if (!_isInitialized)
                {
                    Trace.TraceError("FeatureFlagHelper is not initialized.");
                    return defaultValue;
                }

                if (!_functions.TryGetValue(method, out var ptr))
                {
                    Trace.TraceError($"Function pointer for {method} was not found.");
                    return defaultValue;
                }

                var func = Marshal.GetDelegateForFunctionPointer<Delegate_GetFeatureFlagString>(ptr);
                if (func == null)
                {
                    Trace.TraceError($"Failed to get delegate for {method}.");
                    return defaultValue;
                }

                // Capacity and the size argument come from the same bufferSize, so the native call
                // is told exactly how much room the buffer has.
                var buffer = new StringBuilder(bufferSize);
                // A result code of 0 is read as success. For example, code 0 with buffer "abc"
                // returns "abc", while any nonzero code returns an empty string whatever the
                // buffer holds.
                return (func(flagName, buffer, bufferSize, isProcessImpersonationNeeded, hSessionToken) == 0) ? buffer.ToString() : defaultValue;
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception while trying to execute function {method}: {ex}");
            }

            return defaultValue;
        }
    }
}
