using log4net;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using UpdaterService.DesktopLock;
using UpdaterService.NamedPipe;

namespace UpdaterService.RegistryWatcher
{
    /// <summary>
    /// Watches a specific registry value for changes by monitoring from the closest existing parent path.
    /// Automatically switches to monitoring the target path when it becomes available.
    /// If the target path disappears, falls back to monitoring the closest existing parent.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class RegistryWatcher : IDisposable
    {
        #region Native methods for registry monitoring

        private const int KEY_READ = 0x20019;

        private const int ERROR_KEY_DELETED = 1018;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegOpenKeyEx(IntPtr hKey,
            string subKey,
            uint options,
            int samDesired,
            out IntPtr phkResult);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegNotifyChangeKeyValue(IntPtr hKey,
            bool bWatchSubtree,
            RegChangeNotifyFilter dwNotifyFilter,
            IntPtr hEvent,
            bool fAsynchronous);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegCloseKey(IntPtr hKey);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RegOpenCurrentUser(int samDesired, out IntPtr phkResult);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool RevertToSelf();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        #endregion

        #region Events

        /// <summary>
        /// Event raised when the monitored registry value changes
        /// </summary>
        public event EventHandler<RegistryChangedEventArgs>? RegistryChanged;

        #endregion

        #region Private Fields

        private static readonly IntPtr HKEY_CLASSES_ROOT = new(unchecked((int)0x80000000));

        private static readonly IntPtr HKEY_CURRENT_USER = new(unchecked((int)0x80000001));

        private static readonly IntPtr HKEY_LOCAL_MACHINE = new(unchecked((int)0x80000002));

        private static readonly IntPtr HKEY_USERS = new(unchecked((int)0x80000003));

        private static readonly IntPtr HKEY_CURRENT_CONFIG = new(unchecked((int)0x80000005));

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ManualResetEvent _terminateEvent = new(false);

        private readonly object _lock = new();

        private string _currentPath = string.Empty;

        private string _subKeyName = string.Empty;

        private IntPtr _userToken = IntPtr.Zero;

        #endregion

        private readonly string _targetPath;

        private readonly string? _targetValueName;

        private readonly IClientInfo? _clientInfo;

        private readonly IProcessUtility? _processUtility;

        private readonly bool _useImpersonation;

        private IntPtr _hive;

        private Thread? _thread;

        private bool _targetExists;

        private int _disposed; // 0 = false, 1 = true
        #region Constructor and Destructor

        /// <summary>
        /// Creates a new registry watcher that monitors from the closest existing parent path.
        /// If registryPath doesn't exist, finds the closest existing parent to monitor instead.
        /// Automatically switches to monitoring the target path when it becomes available.
        /// </summary>
        /// <param name="registryPath">Registry path to monitor (e.g., "HKEY_CURRENT_USER\Software\MyApp")</param>
        /// <param name="targetValue">Name of the specific value to watch for changes (null to watch all values)</param>
        /// <param name="useImpersonation">If true, impersonates the logged-in user for HKCU access (for SYSTEM services)</param>
        /// <param name="clientInfo">Client info service for impersonation (optional, created if not provided)</param>
        /// <param name="processUtility">Process utility for getting user tokens (optional, created if not provided)</param>
        public RegistryWatcher(string registryPath, string? targetValue, bool useImpersonation = false,
            IClientInfo? clientInfo = null, IProcessUtility? processUtility = null)
        {
            _targetPath = registryPath ?? throw new ArgumentNullException(nameof(registryPath));
            _targetValueName = targetValue;
            _useImpersonation = useImpersonation;

            // Initialize impersonation dependencies if not provided
            if (useImpersonation)
            {
                _clientInfo = clientInfo ?? new ClientInfo();
                _processUtility = processUtility ?? new ProcessUtility();

                // Get the logged in user's token for impersonation
                // This allows us to watch HKCU registry keys in user context
                var sessionId = _clientInfo.GetLoggedInUserSessionId();
                // Session IDs of 0 or below, and a null ID, are treated as having no user. The
                // token then stays zero and all HKCU access uses the service's own identity.
                if (sessionId is > 0)
                {
                    _userToken = _processUtility.GetLoggedOnUserToken(sessionId.Value);
                    if (_userToken != IntPtr.Zero)
                    {
                        Log.Info($"RegistryWatcher: Running as SYSTEM - obtained user token for session {sessionId.Value}");
                    }
                    else
                    {
                        Log.Warn($"RegistryWatcher: Failed to get user token for session {sessionId.Value}");
                    }
                }
                else
                {
                    Log.Warn("RegistryWatcher: No active user session found");
                }
            }

            // This runs in the constructor, so _currentPath and _hive are already set when Start
            // logs them. If a hive name is unsupported, the constructor closes the user token and throws.
            try
            {
                InitializeMonitoringPath();
            }
            catch
            {
                if (_userToken != IntPtr.Zero) CloseHandle(_userToken);
                throw;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>Start monitoring. </summary>
        public void Start()
        {
            // A CompareExchange of 0 with 0 is used as an atomic read of the disposed flag.
            if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0)
                throw new ObjectDisposedException(nameof(RegistryWatcher));

            lock (_lock)
            {
                // If a previous thread is still alive, it is not replaced. Two loops would
                // otherwise share the same paths and raise duplicate events.
                if (_thread?.IsAlive == true)
                {
                    Log.Warn("RegistryWatcher: Cannot start - previous thread is still running. " +
                             "Call Stop() first and ensure it terminates.");
                    return;
                }

                // The terminate event is reset so that a restart after a stop is not ended at once
                // by the old signal.
                _terminateEvent.Reset();
                _thread = new Thread(MonitorLoop) { IsBackground = true, Name = "RegistryWatcher" };
                _thread.Start();

                Log.Info($"RegistryWatcher: Started monitoring {_currentPath}" +
                         (_targetValueName != null ? $" for value '{_targetValueName}'" : ""));
            }
        }

        /// <summary>
        /// Read the current value of the monitored registry value (if configured).
        /// Useful for reading initial values after starting the watcher.
        /// </summary>
        /// <returns>The current value of the target registry value, or null if not configured or doesn't exist</returns>
        public object? ReadTargetValue()
        {
            if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0)
                throw new ObjectDisposedException(nameof(RegistryWatcher));

            if (string.IsNullOrEmpty(_targetValueName))
            {
                Log.Warn("RegistryWatcher: No target value name specified in constructor");
                return null;
            }

            // Only try to read if the target path exists
            if (!PathExists(_targetPath))
            {
                Log.Info($"RegistryWatcher: Target path does not exist: {_targetPath}");
                return null;
            }

            return ReadValue(_targetPath, _targetValueName);
        }

        #endregion

        #region Dispose (async-safe)


        /// <summary>
        /// Stop monitoring and release resources.
        /// Waits a limited time for the background thread to finish.
        /// </summary>
        public void Dispose()
        {
            // Exchange makes Dispose run only once, even when it is called from several threads at
            // the same time.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
                return;

            // The event is signalled before the lock is taken, so the loop wakes from WaitAny
            // while Dispose waits in Join.
            _terminateEvent.Set();

            lock (_lock)
            {
                // A thread cannot join itself. If Dispose is called from inside an event handler,
                // it skips the wait and lets the loop exit after the handler returns.
                if (_thread?.IsAlive == true && Thread.CurrentThread != _thread)
                {
                    // The wait is bounded at about 8 s in total, 3 s and then 5 s. After that the
                    // thread is abandoned rather than blocking shutdown.
                    if (!_thread.Join(3000))
                    {
                        Log.Warn("RegistryWatcher: Thread did not stop within 3 s; waiting 5 more...");
                        if (!_thread.Join(5000))
                        {
                            Log.Error("RegistryWatcher: Thread did not terminate. " +
                                      "It will run until the process exits.");
                        }
                    }
                    _thread = null;
                }
            }

            // The event is disposed even if the thread is still alive. A later WaitOne on that
            // thread then throws ObjectDisposedException, which the loop treats as a normal exit.
            _terminateEvent.Dispose();

            // Clean up impersonation resources
            if (_userToken != IntPtr.Zero)
            {
                // The token is closed here, after the thread has stopped or been given up on. A
                // thread that is still running could lose the ability to impersonate again.
                CloseHandle(_userToken);
                _userToken = IntPtr.Zero;
            }

            Log.Info("RegistryWatcher: Disposed.");
            GC.SuppressFinalize(this);
        }


        #endregion


        #region Initialization Methods

        /// <summary>
        /// Initialize monitoring path - either the target path (if it exists) or the closest existing parent
        /// </summary>
        private void InitializeMonitoringPath()
        {
            // First, check if the target path already exists
            _targetExists = PathExists(_targetPath);

            // Monitor the target directly if it exists, otherwise the closest parent
            _currentPath = _targetExists ? _targetPath : FindClosestParent(_targetPath);

            ParsePath(_currentPath);

            if (_targetExists)
            {
                Log.Info($"RegistryWatcher: Target path exists: {_targetPath}");
            }
            else
            {
                Log.Info($"RegistryWatcher: Target path doesn't exist. Monitoring parent: {_currentPath}");
                Log.Info($"RegistryWatcher: Waiting for creation of: {_targetPath}");
            }
        }

        /// <summary>
        /// Parse the registry path to extract hive and subkey
        /// </summary>
        private void ParsePath(string path)
        {
            var parts = path.Split('\\', 2);
            // A bare hive name such as "HKLM" gives an empty subkey, so the hive root itself is
            // opened.
            _subKeyName = parts.Length > 1 ? parts[1] : string.Empty;

            _hive = parts[0].ToUpperInvariant() switch
            {
                "HKCR" or "HKEY_CLASSES_ROOT" => HKEY_CLASSES_ROOT,
                "HKCU" or "HKEY_CURRENT_USER" => HKEY_CURRENT_USER,
                "HKLM" or "HKEY_LOCAL_MACHINE" => HKEY_LOCAL_MACHINE,
                "HKU" or "HKEY_USERS" => HKEY_USERS,
                "HKCC" or "HKEY_CURRENT_CONFIG" => HKEY_CURRENT_CONFIG,
                _ => throw new ArgumentException("Unsupported hive: " + parts[0])
            };
        }

        #endregion

        #region Path Management Methods

        private bool ShouldImpersonate(string hive)
        {
            // This compares against the upper-case names only, so callers must pass the hive
            // already upper-cased.
            return _useImpersonation && _userToken != IntPtr.Zero &&
                   (hive == "HKCU" || hive == "HKEY_CURRENT_USER");
        }

        /// <summary>
        /// Check if a registry path exists
        /// </summary>
        private bool PathExists(string path, bool alreadyImpersonated = false)
        {
            var parts = path.Split('\\', 2);
            // A path made of just a hive name reports as missing, so a root hive is never treated
            // as an existing target.
            if (parts.Length < 2) return false;

            var hive = parts[0].ToUpperInvariant();
            var subKey = parts[1];
            var needsImpersonation = false;
            var hkcu = IntPtr.Zero;
            var regKey = IntPtr.Zero;

            try
            {
                if (ShouldImpersonate(hive))
                {
                    if (!alreadyImpersonated)
                    {
                        if (!ImpersonateUser()) return false;
                    }
                    // Only a call that began the impersonation reverts it. A nested call made from
                    // the impersonated loop leaves the thread impersonated.
                    needsImpersonation = !alreadyImpersonated;

                    if (RegOpenCurrentUser(KEY_READ, out hkcu) != 0)
                        return false;

                    return RegOpenKeyEx(hkcu, subKey, 0, KEY_READ, out regKey) == 0;
                }
                else
                {
                    using var key = GetBaseKey(hive)?.OpenSubKey(subKey);
                    return key != null;
                }
            }
            finally
            {
                if (regKey != IntPtr.Zero) RegCloseKey(regKey);
                if (hkcu != IntPtr.Zero) RegCloseKey(hkcu);
                if (needsImpersonation) RevertImpersonation();
            }
        }

        private static RegistryKey? GetBaseKey(string hive) => hive switch
        {
            "HKCR" or "HKEY_CLASSES_ROOT" => Registry.ClassesRoot,
            "HKCU" or "HKEY_CURRENT_USER" => Registry.CurrentUser,
            "HKLM" or "HKEY_LOCAL_MACHINE" => Registry.LocalMachine,
            "HKU" or "HKEY_USERS" => Registry.Users,
            "HKCC" or "HKEY_CURRENT_CONFIG" => Registry.CurrentConfig,
            _ => null
        };

        /// <summary>
        /// Find the closest existing parent path by checking each segment from right to left
        /// Example: For "HKCU\Software\MyApp\Settings" where only "HKCU\Software" exists, returns "HKCU\Software"
        /// </summary>
        private string FindClosestParent(string path, bool alreadyImpersonated = false)
        {
            // An example: "HKCU\Software\MyApp\Settings" splits into 4 parts, and the loop tries
            // "HKCU\Software\MyApp" and then "HKCU\Software". The target itself and the bare hive
            // are never candidates.
            var parts = path.Split('\\');
            var hive = parts[0];

            // Check each level from most specific to least specific
            // Start from the second-to-last part and go backwards
            for (var i = parts.Length - 1; i >= 2; i--)
            {
                var candidate = hive + "\\" + string.Join("\\", parts.Skip(1).Take(i - 1));
                if (PathExists(candidate, alreadyImpersonated))
                {
                    return candidate;
                }
            }

            // Ultimate fallback: the hive's SOFTWARE key, or the hive itself where it has none
            return PathExists(hive + "\\SOFTWARE", alreadyImpersonated) ? hive + "\\SOFTWARE" : hive;
        }

        /// <summary>
        /// Opens the registry key on the same thread that will do the monitoring.
        /// When impersonated, opens the key below the user's HKCU, retrying a few times
        /// in case the user profile hive is not yet loaded.
        /// </summary>
        private bool OpenKey(bool impersonated, out IntPtr regKey, out IntPtr hkcu)
        {
            regKey = hkcu = IntPtr.Zero;

            // Use the user's HKCU when impersonated — this is the proper user-scoped key
            if (impersonated && _hive == HKEY_CURRENT_USER)
            {
                // RegOpenCurrentUser opens the hive of the user being impersonated, while the
                // predefined HKCU handle may stay mapped to the service's own profile.
                if (RegOpenCurrentUser(KEY_READ, out hkcu) != 0)
                    return false;

                const int maxRetries = 3;
                var delay = 10;
                // The retries are spaced 10 ms and then 20 ms apart, with no sleep after the third
                // failure.
                for (var retry = 0; retry < maxRetries; retry++)
                {
                    if (RegOpenKeyEx(hkcu, _subKeyName, 0, KEY_READ, out regKey) == 0)
                        return true;

                    if (retry < maxRetries - 1)
                    {
                        Thread.Sleep(delay);
                        delay *= 2;
                    }
                }

                // HKCU path didn't open — release the user hive handle and fail
                RegCloseKey(hkcu);
                hkcu = IntPtr.Zero;
                return false;
            }

            // This route is also taken for HKCU when impersonation is off, so it reads the
            // service's own HKCU.
            return RegOpenKeyEx(_hive, _subKeyName, 0, KEY_READ, out regKey) == 0;
        }

        /// <summary>
        /// Main monitoring loop. Starts at the current path and automatically switches
        /// to the target path when it becomes available, or to a parent path if the
        /// current path disappears.
        /// </summary>
        private void MonitorLoop()
        {
            // Registry handles MUST be opened/closed / QUERIED on the same thread
            // (impersonation tokens are thread-local)
            var regKey = IntPtr.Zero;
            var hkcu = IntPtr.Zero;
            var impersonated = false;

            try
            {
                // Impersonation needed if the hive is HKCU
                var rootKey = _currentPath.Split('\\')[0].ToUpperInvariant();
                if (ShouldImpersonate(rootKey))
                {
                    // Impersonation applies only to this thread, so it has to happen here rather
                    // than in the constructor. Otherwise the user hive would not be what this
                    // thread sees.
                    if (!ImpersonateUser())
                    {
                        Log.Error("RegistryWatcher: Failed to impersonate user");
                        return;
                    }
                    impersonated = true;
                    Log.Info("RegistryWatcher: Impersonation enabled for HKCU access");
                }

                if (!OpenKey(impersonated, out regKey, out hkcu))
                {
                    Log.Error($"RegistryWatcher: Failed to open registry key: {_currentPath}");
                    return;
                }

                using var evt = new AutoResetEvent(false);
                var handles = new WaitHandle[] { evt, _terminateEvent };

                // The loop exits when either the disposed flag is set or the terminate event is
                // signalled. The event alone is not enough, because Dispose sets the flag before
                // it signals.
                while (Interlocked.CompareExchange(ref _disposed, 0, 0) == 0 && !_terminateEvent.WaitOne(0))
                {
                    // Register for notification on current path
                    var hr = RegNotifyChangeKeyValue(
                        regKey,
                        true, // watch subtree
                        RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Value,
                        evt.SafeWaitHandle.DangerousGetHandle(),
                        true); // asynchronous

                    if (hr != 0)
                    {
                        // After the watched key is deleted, watching falls back to the closest
                        // existing parent and waits there for the target to come back.
                        if (hr == ERROR_KEY_DELETED)
                        {
                            Log.Warn($"RegistryWatcher: Key deleted: {_currentPath}");
                            _targetExists = false;
                            SwitchToPath(FindClosestParent(_targetPath, impersonated), impersonated, ref regKey, ref hkcu);
                            continue;
                        }
                        throw new Win32Exception(hr);
                    }

                    // Wait for notification or termination
                    var signalled = WaitHandle.WaitAny(handles);
                    if (signalled == 1) // terminate signal
                        break;

                    // Check if target path now exists and we should switch to it
                    if (!_targetExists && PathExists(_targetPath, impersonated))
                    {
                        Log.Info($"RegistryWatcher: Target path created: {_targetPath}");
                        // The handles are passed by ref so that SwitchToPath can close them and
                        // open new ones on this thread. The finally block then closes whichever
                        // handles are current at exit.
                        SwitchToPath(_targetPath, impersonated, ref regKey, ref hkcu);
                        _targetExists = true;
                        // An event is raised as soon as the key appears, so subscribers get the
                        // value that was present when it was created.
                        RaiseChanged();
                    }
                    else if (!_targetExists)
                    {
                        // Target still doesn't exist - check if current path is still valid
                        // If our closest parent disappeared, fall back to a more distant parent
                        var newParent = FindClosestParent(_targetPath, impersonated);
                        // The check compares strings, so it switches only when the closest
                        // existing parent is a different path. For example, it moves from
                        // "HKCU\Software\A" to "HKCU\Software" when A is removed.
                        if (newParent != _currentPath)
                        {
                            Log.Info($"RegistryWatcher: Switching to intermediate path: {newParent}");
                            SwitchToPath(newParent, impersonated, ref regKey, ref hkcu);
                        }
                    }
                    else
                    {
                        // Monitoring the actual target path and a change occurred
                        RaiseChanged();
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                Log.Info("RegistryWatcher: Monitoring loop exiting due to disposal");
            }
            catch (Exception ex)
            {
                Log.Error("RegistryWatcher: Error in monitoring loop", ex);
            }
            finally
            {
                if (regKey != IntPtr.Zero) RegCloseKey(regKey);
                if (hkcu != IntPtr.Zero) RegCloseKey(hkcu);
                if (impersonated) RevertImpersonation();
            }
        }

        /// <summary>
        /// Switch monitoring to a different registry path (must be called from the monitoring thread).
        /// Replaces the current registry handles with new ones for the specified path.
        /// </summary>
        private void SwitchToPath(string newPath, bool impersonated, ref IntPtr regKey, ref IntPtr hkcu)
        {
            // Close current handles
            if (regKey != IntPtr.Zero)
            {
                RegCloseKey(regKey);
                regKey = IntPtr.Zero;
            }
            if (hkcu != IntPtr.Zero)
            {
                RegCloseKey(hkcu);
                hkcu = IntPtr.Zero;
            }

            // Update current path
            _currentPath = newPath;
            ParsePath(newPath);

            // Open new key
            if (!OpenKey(impersonated, out regKey, out hkcu))
            {
                // The parent is recomputed and opened once more. If that also fails, both handles
                // stay zero, the next RegNotifyChangeKeyValue fails, and the loop ends.
                Log.Warn($"RegistryWatcher: Failed to open new path {newPath}, falling back to parent");
                _currentPath = FindClosestParent(_targetPath, impersonated);
                ParsePath(_currentPath);
                OpenKey(impersonated, out regKey, out hkcu);
            }
        }

        private void RaiseChanged()
        {
            try
            {
                object? currentValue = null;

                // If we're monitoring a specific value and the target path exists,
                // read the current value to include in the event
                if (_targetExists && !string.IsNullOrEmpty(_targetValueName))
                {
                    // The value is read through a fresh open on every event, so it reflects the
                    // registry at read time and not at notification time.
                    currentValue = ReadValue(_targetPath, _targetValueName);
                    Log.Info($"RegistryWatcher: {_targetValueName} = {currentValue ?? "(null)"}");
                }
                else
                {
                    Log.Info($"RegistryWatcher: Change detected in {_targetPath}");
                }

                // Subscriber exceptions are caught and logged below, so a faulty handler does not
                // stop monitoring.
                RegistryChanged?.Invoke(this,
                    new RegistryChangedEventArgs(_targetPath, _targetValueName, currentValue));
            }
            catch (Exception ex)
            {
                Log.Error("RegistryWatcher: Error raising change event", ex);
            }
        }

        private object? ReadValue(string path, string valueName)
        {
            var parts = path.Split('\\', 2);
            if (parts.Length < 2) return null;

            var hive = parts[0].ToUpperInvariant();
            var subKey = parts[1];
            var needsImpersonation = false;
            var hkcu = IntPtr.Zero;
            var regKey = IntPtr.Zero;

            try
            {
                if (ShouldImpersonate(hive))
                {
                    // This impersonates unconditionally. When it is called from the loop, which is
                    // already impersonated, the revert in finally drops that impersonation for the
                    // rest of the loop.
                    if (!ImpersonateUser()) return null;
                    needsImpersonation = true;

                    if (RegOpenCurrentUser(KEY_READ, out hkcu) != 0)
                        return null;

                    if (RegOpenKeyEx(hkcu, subKey, 0, KEY_READ, out regKey) != 0)
                        return null;

                    // The SafeRegistryHandle does not own the handle (ownsHandle is false).
                    // Closing it is left to the finally block, so the handle is closed only once.
                    using var key = RegistryKey.FromHandle(
                        new Microsoft.Win32.SafeHandles.SafeRegistryHandle(regKey, false));
                    return key.GetValue(valueName);
                }
                else
                {
                    using var key = GetBaseKey(hive)?.OpenSubKey(subKey);
                    return key?.GetValue(valueName);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"RegistryWatcher: Error reading value {valueName}", ex);
                return null;
            }
            finally
            {
                if (regKey != IntPtr.Zero) RegCloseKey(regKey);
                if (hkcu != IntPtr.Zero) RegCloseKey(hkcu);
                if (needsImpersonation) RevertImpersonation();
            }
        }

        /// <summary>
        /// Impersonates the logged-in user on the current thread.
        /// Must be called on the same thread as registry operations.
        /// </summary>
        private bool ImpersonateUser()
        {
            if (_userToken == IntPtr.Zero)
                return false;

            // Failure is logged with the Win32 error. Callers then treat the path as missing or
            // the value as null instead of throwing.
            var result = ImpersonateLoggedOnUser(_userToken);
            if (!result)
            {
                Log.Error($"RegistryWatcher: ImpersonateLoggedOnUser failed (error {Marshal.GetLastWin32Error()})");
            }
            return result;
        }

        /// <summary>
        /// Reverts the current thread to the service's identity.
        /// Must be called on the same thread that called ImpersonateUser.
        /// </summary>
        private void RevertImpersonation()
        {
            RevertToSelf();
        }

        #endregion
    }
}
