/*
 * Combinable registry-notify filter flags: subkey changes (1), value changes (4).
 */
using System;

namespace UpdaterService.RegistryWatcher
{
    [Flags]
    public enum RegChangeNotifyFilter
    {
        Key = 1,
        Value = 4
    }
}
