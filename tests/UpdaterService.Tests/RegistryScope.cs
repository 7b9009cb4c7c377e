/*
 * Turns off parallel test runs for the assembly, so tests that change shared registry values and
 * session state run one at a time. Also supplies RegistryScope, which records each value before a
 * test changes it and restores the recorded values on Dispose.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

namespace UpdaterService.Tests
{
    /// <summary>Sets registry values for a test and puts every value it touched back on Dispose.</summary>
    internal sealed class RegistryScope : IDisposable
    {
        /// <summary>
        /// One entry is added per Set, Delete or Keep call. Value is null when the value did not
        /// exist, and Kind is then Unknown and unused.
        /// </summary>
        private readonly List<(RegistryKey Root, string Path, string Name, object Value, RegistryValueKind Kind)> saved = new();

        public RegistryScope Set(RegistryKey root, string path, string name, object value, RegistryValueKind kind = RegistryValueKind.String)
        {
            // Keep runs before the write so that the recorded value is the one the test found.
            // CreateSubKey creates the path if it is missing.
            Keep(root, path, name);
            using var key = root.CreateSubKey(path);
            key.SetValue(name, value, kind);
            return this;
        }

        public RegistryScope Delete(RegistryKey root, string path, string name)
        {
            Keep(root, path, name);
            using var key = root.OpenSubKey(path, true);
            // A missing key or value is not an error here.
            key?.DeleteValue(name, false);
            return this;
        }

        /// <summary>Records a value that the code under test may change.</summary>
        public RegistryScope Keep(RegistryKey root, string path, string name)
        {
            using var key = root.OpenSubKey(path);
            // DoNotExpandEnvironmentNames keeps the %NAME% text in expandable strings, so
            // restoring writes back the unexpanded text.
            var value = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            saved.Add((root, path, name, value, value == null ? RegistryValueKind.Unknown : key.GetValueKind(name)));
            return this;
        }

        public void Dispose()
        {
            // Restoring in reverse makes the earliest record win when one value was recorded
            // twice. For example, setting "1" and then "2" over an original "0" records "0" and
            // "1", and the loop writes "1" then "0".
            for (int i = saved.Count - 1; i >= 0; i--)
            {
                var (root, path, name, value, kind) = saved[i];
                using var key = root.CreateSubKey(path);
                // A value that did not exist before is deleted again.
                if (value == null)
                {
                    key.DeleteValue(name, false);
                }
                else
                {
                    key.SetValue(name, value, kind);
                }
            }
        }
    }
}
