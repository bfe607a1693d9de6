using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SpeedDoctor
{
    /// <summary>One row of Running Apps: all the processes of one program.</summary>
    internal class AppGroup
    {
        public string Name;            // the group's key: the executable's path, else the process name
        public string Display;         // friendly name
        public string Kind;            // Open app / Background app / Windows background / Protected
        public string Path;            // the executable's full path, or null
        public List<int> Pids = new List<int>();
        public long Mem;               // working set, bytes
        public double Cpu;             // percent of the whole machine since the previous scan
        public int Conns;              // TCP connections
        public string Advice;
        public bool Critical;          // ending it would freeze or restart the PC
    }

    internal static class ProcessScanner
    {
        // Core Windows processes: ending one freezes or restarts the PC.
        private static readonly HashSet<string> Core = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "System", "Idle", "Registry", "Memory Compression", "Secure System", "smss", "csrss", "wininit",
            "winlogon", "services", "lsass", "LsaIso", "svchost", "dwm", "fontdrvhost", "sihost"
        };

        // Security software, which guards itself and must not be ended.
        private static readonly string[] Security = { "msmpeng", "nissrv", "securityhealth", "mssense", "avast", "avg", "mcafee", "norton", "kaspersky", "avp", "ekrn", "bitdefender", "sophos" };

        /// <summary>
        /// Scan is locked because lastCpu and clock carry over between calls; two scans at once
        /// would spoil each other's CPU deltas.
        /// </summary>
        private static readonly object gate = new object();
        private static Dictionary<int, TimeSpan> lastCpu = new Dictionary<int, TimeSpan>();
        private static readonly Stopwatch clock = new Stopwatch();

        public static List<AppGroup> Scan()
        {
            lock (gate)
            {
                string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                Dictionary<int, int> conns = Connections();
                // Wall time counts every core: 1000 ms on 8 cores is 8000, so a process that used
                // 2000 ms of CPU shows 25%. It is 0 on the first scan, which leaves every Cpu at
                // 0.
                double wall = clock.IsRunning ? clock.Elapsed.TotalMilliseconds * Environment.ProcessorCount : 0;
                clock.Restart();
                var cpuNow = new Dictionary<int, TimeSpan>();
                var groups = new Dictionary<string, AppGroup>(StringComparer.OrdinalIgnoreCase);

                foreach (Process p in Process.GetProcesses())
                    using (p)
                    {
                        try
                        {
                            string path = null;
                            bool window = false, denied = false;
                            // MainModule throws for processes this program may not open; those are
                            // marked denied and grouped by name only.
                            try { path = p.MainModule.FileName; }
                            catch { denied = true; }
                            try { window = p.MainWindowHandle != IntPtr.Zero; } catch { }
                            // Every process of one executable, or every denied process of one
                            // name, lands in the same group.
                            string key = path ?? p.ProcessName;
                            AppGroup g;
                            if (!groups.TryGetValue(key, out g))
                            {
                                // The group's name, kind and Critical flag are decided from the
                                // first process seen.
                                string display = FileInfoOf(path)[0];
                                g = new AppGroup { Name = key, Path = path, Display = display.Length > 0 ? display : p.ProcessName, Kind = "Background app" };
                                g.Critical = Core.Contains(p.ProcessName);
                                bool windows = g.Critical || (winDir.Length > 0 && path != null && path.StartsWith(winDir, StringComparison.OrdinalIgnoreCase));
                                if (PathHelp.HasAny(p.ProcessName, Security) || (denied && !windows)) g.Kind = "Protected";
                                else if (windows) g.Kind = "Windows background";
                                groups[key] = g;
                            }
                            // Any process with a window turns a plain background group into an
                            // open app; Protected and Windows groups keep their kind.
                            if (window && g.Kind == "Background app") g.Kind = "Open app";
                            g.Pids.Add(p.Id);
                            try { g.Mem += p.WorkingSet64; } catch { }
                            try
                            {
                                TimeSpan t = p.TotalProcessorTime, before;
                                cpuNow[p.Id] = t;
                                // Only a process seen in the previous scan adds CPU. The clamp
                                // keeps a reused pid whose new process has used less time from
                                // giving a negative share.
                                if (wall > 0 && lastCpu.TryGetValue(p.Id, out before))
                                    g.Cpu += Math.Max(0, (t - before).TotalMilliseconds) * 100 / wall;
                            }
                            catch { }
                            int c;
                            if (conns.TryGetValue(p.Id, out c)) g.Conns += c;
                        }
                        catch { }
                    }
                // Replacing the map drops processes that have exited.
                lastCpu = cpuNow;
                foreach (AppGroup g in groups.Values) g.Advice = AdviceFor(g);
                return groups.Values.ToList();
            }
        }

        /// <summary>
        /// Order matters: critical and protected groups are checked first so they are never told to
        /// end; 1L &lt;&lt; 30 is 1 GiB and 400L &lt;&lt; 20 is 400 MiB.
        /// </summary>
        private static string AdviceFor(AppGroup g)
        {
            if (g.Critical) return "Core part of Windows - leave it running";
            if (g.Kind == "Protected") return "Protected - security software or a system part";
            if (g.Cpu > 25) return "Using a lot of processor right now";
            if (g.Mem > 1L << 30) return "Very heavy on memory - close it if you're not using it";
            if (g.Mem > 400L << 20) return "Uses a lot of memory";
            if (g.Kind == "Windows background") return "Part of Windows - usually best left alone";
            if (g.Kind == "Open app") return "Close it when you're done to free memory";
            return "Runs hidden in the background - end it if you don't need it";
        }

        /// <summary>The established TCP connections of each process, from netstat -ano.</summary>
        private static Dictionary<int, int> Connections()
        {
            var d = new Dictionary<int, int>();
            try
            {
                string o;
                // If netstat fails or times out after 20 s, the map stays empty and every group
                // shows 0 connections.
                Shell.Run("netstat.exe", "-ano", out o, 20000);
                foreach (string line in o.Split('\n'))
                {
                    // Proto  Local Address  Foreign Address  State  PID
                    string[] f = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    int pid, c;
                    // Header lines and listening or closing sockets fail these checks; IPv6
                    // connections also show as "TCP".
                    if (f.Length < 5 || f[0] != "TCP" || f[3] != "ESTABLISHED" || !int.TryParse(f[4], out pid)) continue;
                    d.TryGetValue(pid, out c);
                    d[pid] = c + 1;
                }
            }
            catch { }
            return d;
        }

        /// <summary>The file's description and company; each "" when unknown.</summary>
        public static string[] FileInfoOf(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    FileVersionInfo v = FileVersionInfo.GetVersionInfo(path);
                    // A file without version resources gives "" for either field.
                    return new[] { (v.FileDescription ?? "").Trim(), (v.CompanyName ?? "").Trim() };
                }
            }
            catch { }
            return new[] { "", "" };
        }

        /// <summary>Ends every process of the group; returns what happened in plain words.</summary>
        public static string KillGroup(AppGroup g)
        {
            // Every pid is tried even after a failure; failures are listed with their pid.
            int ended = 0;
            var failed = new List<string>();
            foreach (int pid in g.Pids)
            {
                try
                {
                    using (Process p = Process.GetProcessById(pid))
                    {
                        // Counted as ended once Kill returns, even if the process has not exited
                        // within the 5 s wait.
                        p.Kill();
                        p.WaitForExit(5000);
                    }
                    ended++;
                }
                catch (ArgumentException) { ended++; }   // it had already closed
                catch (Exception ex) { failed.Add(pid + ": " + ex.Message); }
            }
            string msg = "Ended " + g.Display + " (" + ended + (ended == 1 ? " process)." : " processes).");
            if (failed.Count > 0) msg += "  Could not end " + failed.Count + ": " + string.Join("; ", failed);
            return msg;
        }
    }
}
