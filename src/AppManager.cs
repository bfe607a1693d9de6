using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;

namespace SpeedDoctor
{
    // Installed desktop programs (the Uninstall keys Windows lists them from) and the
    // removable built-in Windows apps (app packages, through PowerShell).
    internal static class AppManager
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// The 64-bit machine view is read first, so when the same name and version also sit in the
        /// 32-bit or user list, the 64-bit entry is kept and the later ones are skipped.
        /// </summary>
        public static List<InstalledApp> Programs()
        {
            var list = new List<InstalledApp>();
            // Keys are "name|version" compared without case, so "Foo|1.0" and "FOO|1.0" count as
            // one program.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Read(list, seen, RegistryHive.LocalMachine, RegistryView.Registry64);
            Read(list, seen, RegistryHive.LocalMachine, RegistryView.Registry32);
            Read(list, seen, RegistryHive.CurrentUser, RegistryView.Default);
            return list;
        }

        private static void Read(List<InstalledApp> list, HashSet<string> seen, RegistryHive hive, RegistryView view)
        {
            // Any failure ends this hive's listing silently; entries already added from it stay in
            // the list.
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var root = baseKey.OpenSubKey(UninstallKey))
                {
                    if (root == null) return;
                    foreach (var sub in root.GetSubKeyNames())
                        using (var k = root.OpenSubKey(sub))
                        {
                            var name = k == null ? null : k.GetValue("DisplayName") as string;
                            var uninstall = k == null ? null : k.GetValue("UninstallString") as string;
                            // Updates and parts of other programs mark themselves SystemComponent; Windows hides them too.
                            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(uninstall) || Convert.ToInt32(k.GetValue("SystemComponent", 0)) == 1) continue;
                            var version = Convert.ToString(k.GetValue("DisplayVersion"));
                            // A missing DisplayVersion gives "", so versionless duplicates such as
                            // "Foo|" also collapse into one.
                            if (!seen.Add(name + "|" + version)) continue;
                            DateTime installed;
                            // Only an eight-digit "yyyyMMdd" value parses, e.g. "20240315" gives
                            // 15 March 2024; anything else leaves MinValue as "unknown".
                            if (!DateTime.TryParseExact(Convert.ToString(k.GetValue("InstallDate")), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out installed))
                                installed = DateTime.MinValue;
                            // EstimatedSize is in kilobytes: 2048 gives 2,097,152 bytes, and a
                            // missing value gives 0.
                            list.Add(new InstalledApp
                            {
                                Name = name,
                                Publisher = Convert.ToString(k.GetValue("Publisher")),
                                Version = version,
                                Uninstall = uninstall,
                                Location = Convert.ToString(k.GetValue("InstallLocation")),
                                SizeBytes = Convert.ToInt64(k.GetValue("EstimatedSize", 0)) * 1024,
                                Installed = installed
                            });
                        }
                }
            }
            catch { }
        }

        /// <summary>
        /// Framework and non-removable packages are filtered out in PowerShell itself. Throws when
        /// PowerShell exits non-zero; output lines with fewer than five fields, such as a trailing
        /// blank line, are skipped.
        /// </summary>
        public static List<InstalledApp> StoreApps()
        {
            int code;
            string o = Shell.PowerShell("Get-AppxPackage | Where-Object { -not $_.IsFramework -and -not $_.NonRemovable } | " +
                "ForEach-Object { $_.Name + '|' + $_.Publisher + '|' + $_.Version + '|' + $_.PackageFullName + '|' + $_.InstallLocation }", out code);
            if (code != 0) throw new Exception("Windows did not list its apps: " + o);
            var list = new List<InstalledApp>();
            foreach (var line in o.Split('\n'))
            {
                var f = line.Trim().Split('|');
                if (f.Length < 5) continue;
                // The publisher is a certificate name such as "CN=Microsoft Corporation, O=..., C=US".
                var pub = f[1].StartsWith("CN=") ? f[1].Substring(3).Split(',')[0] : f[1];
                list.Add(new InstalledApp
                {
                    IsStoreApp = true,
                    Name = f[0],
                    Publisher = pub,
                    Version = f[2],
                    PackageFullName = f[3],
                    Location = f[4],
                    Hint = f[0].IndexOf("WindowsStore", StringComparison.OrdinalIgnoreCase) >= 0
                        ? "Keep - needed to reinstall apps" : "Remove if you don't use it"
                });
            }
            return list;
        }

        public static string RemoveStoreApp(InstalledApp a)
        {
            int code;
            // Success is judged only by the exit code; the output is shown to the user when it
            // fails.
            string o = Shell.PowerShell("Remove-AppxPackage -Package '" + a.PackageFullName + "'", out code);
            return code == 0 ? a.Name + " was removed." : "Could not remove " + a.Name + ": " + o;
        }

        /// <summary>Starts the program's own uninstaller; throws when it cannot be started.</summary>
        public static void Uninstall(InstalledApp a)
        {
            string cmd = (a.Uninstall ?? "").Trim(), exe, args;
            if (cmd.StartsWith("\""))
            {
                int end = cmd.IndexOf('"', 1);
                // An opening quote that is never closed cannot be split, so it is refused rather
                // than guessed at.
                if (end < 0) throw new InvalidOperationException("The uninstall command is damaged: " + cmd);
                exe = cmd.Substring(1, end - 1);
                args = cmd.Substring(end + 1).Trim();
            }
            else
            {
                // An unquoted path may hold spaces, so it ends after ".exe"; without one the first word is the program.
                int idx = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                // Appending a space makes a one-word command with no ".exe" cut at its end, e.g.
                // "uninst" gives cut 6 and no arguments.
                int cut = idx > 0 ? idx + 4 : (cmd + " ").IndexOf(' ');
                exe = cmd.Substring(0, cut);
                args = cmd.Substring(cut).Trim();
            }
            // A null or blank uninstall string ends here with an empty program name.
            if (exe.Length == 0) throw new InvalidOperationException("There is no uninstall command for " + a.Name + ".");
            Process.Start(exe, args);
        }
    }
}
