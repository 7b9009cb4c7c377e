/* Stand-in for the maker's native FeatureFlagHelper.dll, which gets its flags from a flag service and
 * can't be had here. It exports each function that Obrotro.FeatureFlagsWrapper.FeatureFlagHelper binds
 * and answers from its own store in the registry, HKCU\Software\Obrotro\FeatureFlags (the subkey CEB
 * after useCEBFeatureFlags), a value named by the flag or the export.
 * Built by run.sh: x86_64-w64-mingw32-gcc -shared -o FeatureFlagHelper.dll FeatureFlagHelper.c */
#include <windows.h>
#include <stdlib.h>

#define EXPORT __declspec(dllexport)
#define FLAG_FOUND 0
#define FLAG_NOTFOUND 1

static const wchar_t *store = L"Software\\Obrotro\\FeatureFlags";

static BOOL read_dword(const wchar_t *name, DWORD *value)
{
    DWORD size = sizeof(*value);
    return RegGetValueW(HKEY_CURRENT_USER, store, name, RRF_RT_REG_DWORD, NULL, value, &size) == ERROR_SUCCESS;
}

static DWORD dword_or(const wchar_t *name, DWORD fallback)
{
    DWORD value;
    return read_dword(name, &value) ? value : fallback;
}

static BOOL read_string(const wchar_t *name, wchar_t *buffer, int bufferSize)
{
    DWORD size = 0;
    wchar_t *value;
    BOOL found = FALSE;
    if (RegGetValueW(HKEY_CURRENT_USER, store, name, RRF_RT_REG_SZ, NULL, NULL, &size) != ERROR_SUCCESS)
        return FALSE;
    value = malloc(size);
    if (value && RegGetValueW(HKEY_CURRENT_USER, store, name, RRF_RT_REG_SZ, NULL, value, &size) == ERROR_SUCCESS)
    {
        if (bufferSize > 0)
            lstrcpynW(buffer, value, bufferSize);
        found = TRUE;
    }
    free(value);
    return found;
}

#define FLAG(name) EXPORT BOOL WINAPI name(void) { return dword_or(L## #name, FALSE) != 0; }
#define FLAG_IMPERSONATION(name) EXPORT BOOL WINAPI name(BOOL impersonation) { return dword_or(L## #name, FALSE) != 0; }

FLAG(isAuthmanLiteEnabled)
FLAG(isLongLivedTokenEnabled)
FLAG(isConnectionLeaseEnabled)
FLAG(isIcaFileInMemoryEnabled)
FLAG(isSendNetworkInfoToCASEnabled)
FLAG(isDevicePostureEnabled)
FLAG(isSeamlessZtnaSsoEnabled)
FLAG(isCwaToSraIpcEnabled)
FLAG(isCwaToSraCloudStoreEnabled)
FLAG(isCommonGacsLibraryFlowEnabled)
FLAG(isHTTPRedirectionEnabled)
FLAG(isUserAgentControllerEnabled)
FLAG(isTokenStoringEnabled)
FLAG(isConfigAccountFromSelfServiceEnabled)
FLAG(isSoftwareRenderingEnabledforSelfService)
FLAG(isAnalyticsBufferingEnabled)
FLAG(isAccountMigrationEnabled)
FLAG(isEdgeWebviewEnabled)
FLAG(isOverLayGreyScreenRemovalEnabled)
FLAG(isJumpListSupportEnabled)
FLAG(isStartMenuActionsSupportEnabled)
FLAG(isReconnectionPromptEnabled)
FLAG(isNewLaunchExpEnabled)
FLAG(isPerformanceInstrumentationEnabled)
FLAG(isAppProtectionAntiDllInjectionEnabled)
FLAG(isAppProtectionHealthCheckerEnabled)
FLAG(isAppProtectionEventsToDirectorEnabled)
FLAG(isQuickDesktopLaunchEnabled)
FLAG(isLaunchCEBFromWSUIEnabled)
FLAG(isDesktopViewerPowerSavingEnabled)
FLAG(isNewLaunchExperienceForSFEnabled)
FLAG(isCompressedGroupsEnabled)
FLAG(isDesktopShortcutsViaWSUIEnabled)
FLAG(isQuickDesktopLaunchForSFEnabled)
FLAG(isUnifiedAuthenticationEnabled)
FLAG(isAADSSOEnabled)
FLAG(isAuthenticatedGACSSupportEnabled)
FLAG(isAuthenticatedGACSSupportForOnPremPostAuthEnabled)
FLAG(isSelfServicePerfImprovementEnabled)
FLAG(isBrowserModeForCloudEnabled)
FLAG(isOnPremFTUPerfImprovementEnabled)
FLAG(isStaLeaseFallbackEnabled)
FLAG(isLocalAppProtectionEnabled)
FLAG(isChromiumTabStyleEnabled)
FLAG(isGoNativeForCloudEnabled)
FLAG(isResumableDownloadEnabled)
FLAG(isMultiStoreGACSSupportEnabled)
FLAG(isSingleStoreHybridGACSSupportEnabled)
FLAG(isGacsHybridForBeEnabled)
FLAG(isBatchingFilesForShieldEnabled)
FLAG(isVisuallyReadyNotificationsEnabled)
FLAG(isSimplifyBeaconLogicEnabled)
FLAG(isWorkspaceRestarterEnabled)
FLAG(isConnectionStrengthIndicatorEnabled)
FLAG(isOfflineAvailabilityIndicatorEnabled)
FLAG(isSentryForLaunchFailureEnabled)
FLAG(isSentryForAmEnabled)
FLAG(isScheduledAutoUpdateEnabled)
FLAG(isDiagnosticToolAsAdminEnabled)
FLAG(isDSAuthResiliencyEnabled)
FLAG(isGatewayDNSCachingEnabled)
FLAG(isActiveUserUpdateFeatureEnabled)
FLAG(isSentryForKernelCrashEnabled)
FLAG(isSentryForClientEnabled)
FLAG(isUdtRetryThreadEnabled)
FLAG(isAudioPLCEnabled)
FLAG(isResetSSLContextOnLogonEnabled)
FLAG(isPrinterMonitoringForClientEnabled)
FLAG(isInSessionReconnectEnabled)
FLAG(isPopSurveyEnabled)
FLAG(isWebLogOffSupportEnabled)
FLAG(isUsbRestartDeviceV2Enabled)
FLAG(isNewEndPointSettingsUIEnabled)
FLAG(isNewInSessionSettingsUIEnabled)
FLAG(isNewSettingsUIEnabled)
FLAG(isHdxDirectIntelligentRoutingEnabled)
FLAG(isVdgusbnV2Enabled)
FLAG_IMPERSONATION(isSentryCrashReportingEnabled)
FLAG_IMPERSONATION(isSilentAutoUpdateEnabled)
FLAG_IMPERSONATION(isAutoUpdateV2Enabled)

EXPORT BOOL WINAPI isAotLogCollectionEnabled(BOOL impersonation, HANDLE token)
{
    return dword_or(L"isAotLogCollectionEnabled", FALSE) != 0;
}

EXPORT int WINAPI GetUpdaterChannelingConfig(BOOL impersonation)
{
    return (int)dword_or(L"GetUpdaterChannelingConfig", 0);
}

EXPORT int WINAPI GetSelectedUpdaterChannelFromLD(BOOL impersonation)
{
    return (int)dword_or(L"GetSelectedUpdaterChannelFromLD", 0);
}

EXPORT void WINAPI useCEBFeatureFlags(void)
{
    store = L"Software\\Obrotro\\FeatureFlags\\CEB";
}

EXPORT BOOL WINAPI isFeatureEnabled(const wchar_t *key, int *status)
{
    DWORD value = 0;
    *status = read_dword(key, &value) ? FLAG_FOUND : FLAG_NOTFOUND;
    return value != 0;
}

EXPORT int WINAPI getFeatureFlagDwordValue(const wchar_t *key, int *status, BOOL impersonation, HANDLE token)
{
    DWORD value = 0;
    *status = read_dword(key, &value) ? FLAG_FOUND : FLAG_NOTFOUND;
    return (int)value;
}

EXPORT int WINAPI getFeatureFlagStringValue(const wchar_t *key, wchar_t *value, int valueSize)
{
    return read_string(key, value, valueSize) ? FLAG_FOUND : FLAG_NOTFOUND;
}

EXPORT BOOL WINAPI IsFeatureFlagEnabled(const wchar_t *name, BOOL impersonation, HANDLE token)
{
    return dword_or(name, FALSE) != 0;
}

EXPORT DWORD WINAPI GetFeatureFlagDword(const wchar_t *name, BOOL impersonation, HANDLE token)
{
    return dword_or(name, 0);
}

EXPORT int WINAPI GetFeatureFlagString(const wchar_t *name, wchar_t *value, int valueSize, BOOL impersonation, HANDLE token)
{
    return read_string(name, value, valueSize) ? 0 : 1;
}

EXPORT void WINAPI getPluginsFeatureFlagStatusForCsharp(int count, const wchar_t **ids, BOOL *status, BOOL impersonation)
{
    int i;
    for (i = 0; i < count; i++)
        status[i] = dword_or(ids[i], TRUE) != 0;
}
