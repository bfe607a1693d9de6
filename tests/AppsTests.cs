using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace SpeedDoctor.Tests
{
    public class AppsTests : IDisposable
    {
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// A fresh folder per test instance, removed with everything in it by Dispose.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sd-apps-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            // false means a key already gone does not throw, so cleanup still works when a test
            // stopped early.
            Registry.CurrentUser.DeleteSubKeyTree(Uninstall + "SdTestEditor", false);
            Registry.CurrentUser.DeleteSubKeyTree(Uninstall + "SdTestPart", false);
            Directory.Delete(dir, true);
        }

        private static void Entry(string key, string name, string uninstall, bool systemComponent)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Uninstall + key))
            {
                k.SetValue("DisplayName", name);
                k.SetValue("Publisher", "Test Soft");
                k.SetValue("DisplayVersion", "1.2");
                k.SetValue("UninstallString", uninstall);
                // 2048 KB here is why the test expects 2048 * 1024 bytes.
                k.SetValue("EstimatedSize", 2048, RegistryValueKind.DWord);
                k.SetValue("InstallDate", "20240315");
                if (systemComponent) k.SetValue("SystemComponent", 1, RegistryValueKind.DWord);
            }
        }

        [Fact]
        public void ProgramsListsEntriesAndUninstallStartsTheUninstaller()
        {
            // The space in the script's name makes Uninstall honour the quotes; the script writes
            // its first argument into the file named by its second.
            string script = Path.Combine(dir, "uninstall me.sh"), marker = Path.Combine(dir, "ran");
            File.WriteAllText(script, "#!/bin/sh\necho \"$1\" > \"$2\"\n");
            // Process.Start can run the script only once it is executable.
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            Entry("SdTestEditor", "SD Test Editor", "\"" + script + "\" --remove " + marker, false);
            // Marked SystemComponent, so Programs must leave it out.
            Entry("SdTestPart", "SD Test Part", "\"" + script + "\"", true);

            var all = AppManager.Programs();
            InstalledApp a = all.Single(x => x.Name == "SD Test Editor");
            Assert.Equal(2048 * 1024, a.SizeBytes);
            Assert.Equal(new DateTime(2024, 3, 15), a.Installed);
            Assert.DoesNotContain(all, x => x.Name == "SD Test Part");

            AppManager.Uninstall(a);
            // The uninstaller runs on its own, so the test waits up to 10 s for its output.
            UiHelp.PumpUntil(() => File.Exists(marker), 10000);
            Assert.Equal("--remove", File.ReadAllText(marker).Trim());
        }

        [Fact]
        public void UninstallRefusesABrokenCommand()
        {
            // An unclosed quote and an empty command must both be refused.
            Assert.Throws<InvalidOperationException>(() => AppManager.Uninstall(new InstalledApp { Name = "Broken", Uninstall = "\"/opt/broken/uninst" }));
            Assert.Throws<InvalidOperationException>(() => AppManager.Uninstall(new InstalledApp { Name = "Empty", Uninstall = "" }));
        }

        [Fact]
        public void StoreAppsListsAndRemovesPackages()
        {
            string store = Path.Combine(dir, "appx.txt");
            File.WriteAllText(store,
                "Microsoft.BingWeather|CN=Microsoft Corporation, O=Microsoft Corporation, C=US|4.53.1|Microsoft.BingWeather_4.53.1_x64__8wekyb3d8bbwe|C:\\Program Files\\WindowsApps\\Microsoft.BingWeather\n" +
                "Microsoft.WindowsStore|CN=Microsoft Corporation, O=Microsoft Corporation, C=US|22312.1401.4.0|Microsoft.WindowsStore_22312.1401.4.0_x64__8wekyb3d8bbwe|C:\\Program Files\\WindowsApps\\Microsoft.WindowsStore\n");
            // Cleared in finally so later tests do not see it.
            Environment.SetEnvironmentVariable("SPEEDDOCTOR_APPX", store);
            try
            {
                var apps = AppManager.StoreApps();
                Assert.Equal(new[] { "Microsoft.BingWeather", "Microsoft.WindowsStore" }, apps.Select(a => a.Name));
                InstalledApp weather = apps[0];
                Assert.True(weather.IsStoreApp);
                Assert.Equal("Microsoft Corporation", weather.Publisher);
                Assert.Equal("Microsoft.BingWeather_4.53.1_x64__8wekyb3d8bbwe", weather.PackageFullName);

                Assert.Contains("was removed", AppManager.RemoveStoreApp(weather));
                Assert.Equal(new[] { "Microsoft.WindowsStore" }, AppManager.StoreApps().Select(a => a.Name));
                // A second removal of the same package must fail, as it is already gone.
                Assert.Contains("Could not remove", AppManager.RemoveStoreApp(weather));
            }
            finally { Environment.SetEnvironmentVariable("SPEEDDOCTOR_APPX", null); }
        }
    }
}
