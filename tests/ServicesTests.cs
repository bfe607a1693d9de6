/*
 * Tests ServiceManager against service registry keys it creates itself. The constructor seeds
 * three keys with Start values, and Dispose deletes them along with any backup values under the
 * current user, so each test begins from the same state. One test checks how Load describes
 * services, one turns a service off and restores it, and one restores with no saved backup.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using Xunit;

namespace SpeedDoctor.Tests
{
    // Each test writes its own services where Windows keeps them and removes them afterwards.
    public class ServicesTests : IDisposable
    {
        private const string Root = @"SYSTEM\CurrentControlSet\Services\";
        private const string Backup = @"Software\PCSpeedDoctor\ServiceBackup";
        /// <summary>
        /// Dispose cleans up only these names, so they must match the keys the constructor creates.
        /// </summary>
        private readonly string[] names = { "DiagTrack", "WerSvc", "MapsBroker" };

        public ServicesTests()
        {
            Service("DiagTrack", 2);
            Service("WerSvc", 3);
            Service("MapsBroker", 2);
        }

        private static void Service(string name, int start)
        {
            using (var k = Registry.LocalMachine.CreateSubKey(Root + name))
            {
                k.SetValue("ImagePath", @"C:\Windows\System32\svchost.exe -k " + name);
                // Start is stored as a DWord, so the later asserts compare it with boxed ints such
                // as 4 and 2.
                k.SetValue("Start", start, RegistryValueKind.DWord);
            }
        }

        // Mono's registry keeps key names in lower case, so the stand-in lists the services that way.
        private static bool Is(SvcEntry e, string name) { return string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase); }

        public void Dispose()
        {
            // Passing false means a missing key does not throw during cleanup.
            foreach (var n in names) Registry.LocalMachine.DeleteSubKeyTree(Root + n, false);
            using (var k = Registry.CurrentUser.CreateSubKey(Backup))
                foreach (var n in names) k.DeleteValue(n, false);
        }

        [Fact]
        public void LoadListsCuratedServices()
        {
            var all = ServiceManager.Load();
            SvcEntry diag = all.Single(e => Is(e, "DiagTrack"));
            Assert.Equal("Optional Windows services", diag.Group);
            Assert.Equal("Telemetry (usage data to Microsoft)", diag.Title);
            Assert.Equal("Running", diag.Status);
            // WerSvc was seeded with Start 3, and its advice is expected to say it already starts
            // only when needed.
            Assert.Equal("OK - already starts only when needed", all.Single(e => Is(e, "WerSvc")).Advice);
        }

        [Fact]
        public void TurnOffThenRestore()
        {
            SvcEntry e = ServiceManager.Load().Single(x => Is(x, "MapsBroker"));
            Assert.Contains("is now turned off", ServiceManager.SetStart(e, 4));
            using (var k = Registry.LocalMachine.OpenSubKey(Root + "MapsBroker")) Assert.Equal(4, k.GetValue("Start"));
            // The backup is keyed by e.Name, since the listed name's case may differ, and its
            // first field is the seeded Start of 2.
            using (var k = Registry.CurrentUser.OpenSubKey(Backup)) Assert.Equal("2|0", k.GetValue(e.Name));
            Assert.Equal(ServiceControllerStatus.Stopped, new ServiceController("MapsBroker").Status);

            Assert.Contains("back to its original setting", ServiceManager.Restore(e));
            using (var k = Registry.LocalMachine.OpenSubKey(Root + "MapsBroker")) Assert.Equal(2, k.GetValue("Start"));
            // Restore is expected to remove the backup value after writing it back.
            using (var k = Registry.CurrentUser.OpenSubKey(Backup)) Assert.Null(k.GetValue(e.Name));
            Assert.Equal(ServiceControllerStatus.Running, new ServiceController("MapsBroker").Status);
        }

        [Fact]
        public void RestoreWithoutBackupSaysSo()
        {
            SvcEntry e = ServiceManager.Load().Single(x => Is(x, "DiagTrack"));
            // DiagTrack is never turned off here, and Dispose clears backups, so no backup exists.
            Assert.Contains("no saved original setting", ServiceManager.Restore(e));
        }
    }
}
