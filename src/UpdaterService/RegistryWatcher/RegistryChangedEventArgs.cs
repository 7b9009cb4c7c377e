/*
 * Event data for a registry change, giving the path, an optional value name, the new value, and a
 * creation time.
 */
using System;

namespace UpdaterService.RegistryWatcher
{
    public class RegistryChangedEventArgs : EventArgs
    {
        public RegistryChangedEventArgs(string registryPath, string? valueName, object newValue)
        {
            RegistryPath = registryPath;
            // Local time captured when the args object is constructed, not when the change
            // happened.
            Timestamp    = DateTime.Now;
            ValueName    = valueName;
            NewValue     = newValue;
        }

        public string    RegistryPath { get; }
        public DateTime  Timestamp    { get; }
        public string?   ValueName    { get; }
        public object    NewValue     { get; }
    }
}
