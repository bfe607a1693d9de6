using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace SpeedDoctor
{
    internal class StartupEntry
    {
        public string Name;            // entry name / value name
        public string Command;         // what runs (exe path plus any arguments)
        public string Exe;             // the executable part of Command
        public string Where;           // human description of the source
        public string Description;     // friendly product description, if known
        public string Company;
        public string Advice;          // plain-English recommendation
        public bool Enabled;
        public bool Keep;              // a hardware / security entry: recommend leaving on

        // Where the enabled bit of an entry lives. An entry's full story is
        // its command line (Run keys) or the shortcut file (Startup folder);
        // whether Windows actually launches it is recorded separately.
        public RegistryHive ApprovedHive;
        public string ApprovedKey;
        public string ApprovedValue;
    }

    // Reads and toggles startup entries the same way Task Manager does.
    //
    // Programs can ask to start with Windows in three places:
    //   1. HKCU\...\CurrentVersion\Run          - your user account
    //   2. HKLM\...\CurrentVersion\Run          - every account on the PC
    //   3. The "Startup" folders in your profile and ProgramData
    //
    // Disabling never deletes anything. Windows keeps a small record under
    //   HKCU\..\Explorer\StartupApproved\Run
    // and checks it before launching. We write that record, so the change
    // shows up in Task Manager too - and can be undone from either place.
    internal static class StartupManager
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        public static List<StartupEntry> Load()
        {
            var list = new List<StartupEntry>();
            // Per-user entries are read in the default view. Machine entries are read from both
            // the 64-bit and the 32-bit view, and each view has its own approval subkey, Run or
            // Run32.
            ReadRun(list, RegistryHive.CurrentUser, RegistryView.Default, "Run", "Registry (you)");
            ReadRun(list, RegistryHive.LocalMachine, RegistryView.Registry64, "Run", "Registry (all users)");
            if (Environment.Is64BitOperatingSystem)
                ReadRun(list, RegistryHive.LocalMachine, RegistryView.Registry32, "Run32", "Registry (all users)");
            ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), RegistryHive.CurrentUser, "Startup folder (you)");
            ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), RegistryHive.LocalMachine, "Startup folder (all users)");

            foreach (var e in list)
            {
                // The state is read after all sources are gathered, so every entry is checked
                // against its own approval key.
                e.Enabled = ReadState(e);
                var info = ProcessScanner.FileInfoOf(e.Exe);
                e.Description = info[0];
                e.Company = info[1];
                // Classify by what will actually be shown, so the advice matches the
                // text on screen and "Turn off all recommended" acts on exactly those lines.
                var identity = e.Name + " " + e.Description + " " + e.Company + " " + e.Exe;
                // Keep is tested first, so an entry that matches both this list and the file-sync
                // words is treated as Keep.
                if (PathHelp.HasWordStart(identity, "securityhealth", "defender", "antivirus", "security",
                        "realtek", "audio", "synaptics", "touchpad", "elan", "bluetooth", "nvidia", "radeon", "amd ", "intel",
                        "graphics", "dolby", "waves", "driver", "ctfmon", "keyman", "keyboard", "input method", "ime", "language", "pen ", "wacom",
                        "fingerprint", "vpn"))
                {
                    e.Keep = true;
                    e.Advice = "Keep - hardware or security";
                }
                else if (PathHelp.HasAny(identity, "onedrive", "dropbox", "google drive", "googledrivefs"))
                    e.Advice = "Keep only if you use file sync";
                else
                    e.Advice = "Not needed at startup - safe to turn off";
            }
            return list;
        }

        private static void ReadRun(List<StartupEntry> list, RegistryHive hive, RegistryView view, string approvedName, string where)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var rk = baseKey.OpenSubKey(RunKey))
                {
                    if (rk == null) return;
                    foreach (var name in rk.GetValueNames())
                    {
                        // The unnamed default value is skipped.
                        if (string.IsNullOrEmpty(name)) continue;
                        list.Add(new StartupEntry
                        {
                            Name = name,
                            Command = Convert.ToString(rk.GetValue(name)),
                            Exe = PathHelp.ExtractExe(Convert.ToString(rk.GetValue(name))),
                            Where = where,
                            ApprovedHive = hive,
                            ApprovedKey = Approved + approvedName
                        });
                    }
                }
            }
            catch { }
        }

        private static void ReadFolder(List<StartupEntry> list, string folder, RegistryHive hive, string where)
        {
            try
            {
                if (!Directory.Exists(folder)) return;
                foreach (var f in Directory.GetFiles(folder))
                {
                    string name = Path.GetFileName(f);
                    // desktop.ini is a folder-settings file, not a startup item.
                    if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    list.Add(new StartupEntry
                    {
                        Name = Path.GetFileNameWithoutExtension(f),
                        Command = f,
                        Exe = f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? ShortcutTarget(f) : f,
                        Where = where,
                        ApprovedHive = hive,
                        ApprovedKey = Approved + "StartupFolder",
                        ApprovedValue = name
                    });
                }
            }
            catch { }
        }

        // Resolve a .lnk shortcut to the program it starts.
        private static string ShortcutTarget(string lnk)
        {
            object shell = null, sc = null;
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                shell = Activator.CreateInstance(t);
                sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                return (string)sc.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, sc, null);
            }
            catch { return null; }
            finally
            {
                // Both COM objects are released for every shortcut read.
                if (sc != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc);
                if (shell != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }

        private static RegistryKey OpenApproved(StartupEntry e, bool write)
        {
            // The approval key is always opened in the 64-bit view, whichever view the entry was
            // read from.
            var baseKey = RegistryKey.OpenBaseKey(e.ApprovedHive, RegistryView.Registry64);
            return write ? baseKey.CreateSubKey(e.ApprovedKey) : baseKey.OpenSubKey(e.ApprovedKey);
        }

        private static bool ReadState(StartupEntry e)
        {
            try
            {
                using (var rk = OpenApproved(e, false))
                {
                    // A missing key, a missing value, an empty value or a failed read all count as
                    // enabled. Only a set low bit in the first byte means disabled.
                    if (rk == null) return true;
                    var v = rk.GetValue(e.ApprovedValue ?? e.Name) as byte[];
                    return v == null || v.Length == 0 || (v[0] & 0x01) == 0;
                }
            }
            catch { return true; }
        }

        // 02 = enabled, 03 = disabled. When disabling we stamp the current
        // time into bytes 4-11 so Windows can show "disabled on <date>".
        public static void SetEnabled(StartupEntry e, bool enabled)
        {
            // The value is 12 bytes: a flag byte, then an 8-byte UTC FILETIME at offset 4 when
            // disabling. When enabling, the timestamp bytes stay zero.
            var b = new byte[12];
            b[0] = (byte)(enabled ? 0x02 : 0x03);
            if (!enabled) BitConverter.GetBytes(DateTime.Now.ToFileTimeUtc()).CopyTo(b, 4);
            // CreateSubKey makes the approval key if it is missing. Registry errors are not caught
            // here, so they reach the caller.
            using (var rk = OpenApproved(e, true))
                rk.SetValue(e.ApprovedValue ?? e.Name, b, RegistryValueKind.Binary);
            e.Enabled = enabled;
        }
    }
}
