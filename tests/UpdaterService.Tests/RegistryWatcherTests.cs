/*
 * Exercises the registry watcher against a real HKCU key: each test writes the DesktopLock DWORD,
 * starts a watcher through Watch, then changes or deletes the key and waits on the shared
 * AutoResetEvent that the RegistryChanged handler sets. The test key tree is deleted before and
 * after each test, so no state leaks between runs.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using Watcher = UpdaterService.RegistryWatcher.RegistryWatcher;

namespace UpdaterService.Tests
{
    public class RegistryWatcherTests : IDisposable
    {
        private const string Path = @"Software\Obrotro\WatcherTest";
        private readonly AutoResetEvent changed = new(false);
        private object newValue;

        /// <summary>
        /// DeleteSubKeyTree with false does not throw when the key is already absent, so setup also
        /// works on a clean hive.
        /// </summary>
        public RegistryWatcherTests() => Registry.CurrentUser.DeleteSubKeyTree(Path, false);

        public void Dispose() => Registry.CurrentUser.DeleteSubKeyTree(Path, false);

        private Watcher Watch(string path)
        {
            var watcher = new Watcher(@"HKCU\" + path, "DesktopLock");
            watcher.RegistryChanged += (sender, e) => { newValue = e.NewValue; changed.Set(); };
            watcher.Start();
            // The pause gives the watcher time to register before the test writes, so an early
            // change is not missed.
            Thread.Sleep(500);
            return watcher;
        }

        private static void SetValue(string path, int value)
        {
            using var key = Registry.CurrentUser.CreateSubKey(path);
            key.SetValue("DesktopLock", value, RegistryValueKind.DWord);
        }

        [Fact]
        public void RaisesChangedWithNewValue()
        {
            SetValue(Path, 0);
            using var watcher = Watch(Path);

            SetValue(Path, 1);

            Assert.True(changed.WaitOne(5000));
            Assert.Equal(1, newValue);
            Assert.Equal(1, watcher.ReadTargetValue());
        }

        [Fact]
        public void RaisesChangedOnceMissingKeyIsCreated()
        {
            SetValue(Path, 0);
            using var watcher = Watch(Path + @"\Later");
            Assert.Null(watcher.ReadTargetValue());

            SetValue(Path + @"\Later", 1);

            Assert.True(changed.WaitOne(5000));
            Assert.Equal(1, watcher.ReadTargetValue());
        }

        [Fact]
        public void RaisesChangedOnceDeletedKeyIsCreatedAgain()
        {
            SetValue(Path + @"\Later", 0);
            using var watcher = Watch(Path + @"\Later");
            // Wine signals the deleted value but not the deleted key, so the watcher must
            // register again only once the key is gone.
            watcher.RegistryChanged += (sender, e) => Thread.Sleep(200);

            Registry.CurrentUser.DeleteSubKeyTree(Path + @"\Later");
            Thread.Sleep(500);
            // Discards any signal raised by the deletion so the wait below only passes on the
            // recreated key.
            changed.Reset();
            SetValue(Path + @"\Later", 1);

            Assert.True(changed.WaitOne(5000));
        }

        [Fact]
        public void RaisesNothingAfterDispose()
        {
            SetValue(Path, 0);
            Watch(Path).Dispose();

            SetValue(Path, 1);

            // No event within one second counts as the disposed watcher staying silent.
            Assert.False(changed.WaitOne(1000));
        }
    }
}
