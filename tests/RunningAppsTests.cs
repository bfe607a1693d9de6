using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace SpeedDoctor.Tests
{
    public class RunningAppsTests
    {
        [Fact]
        public void ScanListsAChildAndKillGroupEndsIt()
        {
            // A copy of sleep under its own name, so its group holds only the test's process.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sd-scan-" + Guid.NewGuid().ToString("N"))).FullName;
            // The unique temp name keeps other processes out of the group.
            string exe = Path.Combine(dir, "sdsleeper");
            File.Copy(File.Exists("/bin/sleep") ? "/bin/sleep" : "/usr/bin/sleep", exe);
            // The copied file is made executable before it is started.
            Process.Start("chmod", "+x " + exe).WaitForExit();
            using (var child = Process.Start(exe, "60"))
            {
                try
                {
                    // Single requires the child to appear in exactly one group.
                    AppGroup g = ProcessScanner.Scan().Single(a => a.Pids.Contains(child.Id));
                    Assert.Equal(exe, g.Path);
                    Assert.Equal(new[] { child.Id }, g.Pids);
                    Assert.True(g.Mem > 0);
                    Assert.Contains("Ended", ProcessScanner.KillGroup(g));
                    Assert.True(child.WaitForExit(5000));
                }
                finally
                {
                    // Ends the child if KillGroup failed or an assertion threw, so no sleeper
                    // outlives the test.
                    if (!child.HasExited) child.Kill();
                    Directory.Delete(dir, true);
                }
            }
        }

        [Fact]
        public void TrimProcessAnswersForALiveProcessOnly()
        {
            using (var child = Process.Start("sleep", "30"))
            {
                // Trimming succeeds only for a live process.
                Assert.True(Native.TrimProcess(child.Id));
                child.Kill();
                // Waits for the child to be reaped, so its pid no longer names a process.
                child.WaitForExit();
                Assert.False(Native.TrimProcess(child.Id));
            }
        }

        [Fact]
        public void LoopbackConnectionCountsForItsProcess()
        {
            // Port 0 lets the system pick a free port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (var server = listener.AcceptTcpClient())
                {
                    int me = Process.GetCurrentProcess().Id;
                    AppGroup g = ProcessScanner.Scan().Single(a => a.Pids.Contains(me));
                    // Both ends of the connection belong to this process.
                    Assert.True(g.Conns >= 2, "connections: " + g.Conns);
                }
            }
            listener.Stop();
        }

        [Fact]
        public void StartupEntryIsClassedAndTurnsOffAndOn()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            const string approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
            // The prefix keeps these values apart from real startup entries. Each name tests a
            // different class: "Realtek audio" is kept, "OneDrive" gets sync advice, and the rest
            // get the default advice.
            const string name = "SpeedDoctorTest Realtek audio", sync = "SpeedDoctorTest OneDrive", plain = "SpeedDoctorTest Chat";
            using (var k = Registry.CurrentUser.CreateSubKey(run))
            {
                // The quoted path is followed by arguments. Exe must come back without quotes or
                // arguments.
                k.SetValue(name, "\"/usr/bin/true\" --tray");
                k.SetValue(sync, "/opt/sync/sync.exe /background");
                k.SetValue(plain, "/opt/chat/chat.exe");
            }
            try
            {
                StartupEntry e = StartupManager.Load().Single(x => x.Name == name);
                Assert.True(e.Keep);
                Assert.True(e.Enabled);
                Assert.Equal("/usr/bin/true", e.Exe);
                Assert.Equal("Keep only if you use file sync", StartupManager.Load().Single(x => x.Name == sync).Advice);
                Assert.Equal("Not needed at startup - safe to turn off", StartupManager.Load().Single(x => x.Name == plain).Advice);

                StartupManager.SetEnabled(e, false);
                Assert.False(StartupManager.Load().Single(x => x.Name == name).Enabled);
                // The first byte of the StartupApproved value is 3 when the entry is off and 2
                // when it is on.
                using (var k = Registry.CurrentUser.OpenSubKey(approved)) Assert.Equal(3, ((byte[])k.GetValue(name))[0]);

                StartupManager.SetEnabled(e, true);
                Assert.True(StartupManager.Load().Single(x => x.Name == name).Enabled);
                using (var k = Registry.CurrentUser.OpenSubKey(approved)) Assert.Equal(2, ((byte[])k.GetValue(name))[0]);
            }
            finally
            {
                // Passing false makes DeleteValue ignore values that are already gone, so cleanup
                // still runs after an early failure.
                using (var k = Registry.CurrentUser.CreateSubKey(run))
                    foreach (var n in new[] { name, sync, plain }) k.DeleteValue(n, false);
                using (var k = Registry.CurrentUser.CreateSubKey(approved)) k.DeleteValue(name, false);
            }
        }
    }

    public class PathHelpTests
    {
        [Fact]
        public void ExtractExeFindsTheProgramInACommand()
        {
            Assert.Equal(@"C:\A B\x.exe", PathHelp.ExtractExe("\"C:\\A B\\x.exe\" -q"));
            // An unquoted path with spaces is cut after ".exe", not at the first space.
            Assert.Equal(@"C:\Program Files\Tool\tool.exe", PathHelp.ExtractExe(@"C:\Program Files\Tool\tool.exe /min"));
            Assert.Equal("/opt/app/run", PathHelp.ExtractExe("/opt/app/run --now"));
            // The \??\ prefix is stripped.
            Assert.Equal(@"C:\x\svc.exe", PathHelp.ExtractExe(@"\??\C:\x\svc.exe"));
            // A command of only spaces yields null.
            Assert.Null(PathHelp.ExtractExe("  "));
        }
    }
}
