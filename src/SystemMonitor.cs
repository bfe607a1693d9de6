using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace SpeedDoctor
{
    /// <summary>The live memory, processor and internet figures; cheap enough to sample every second.</summary>
    internal static class SystemMonitor
    {
        /// <summary>Percent of physical memory in use.</summary>
        public static double Ram;
        /// <summary>Percent of all processors busy since the previous sample.</summary>
        public static double Cpu;
        /// <summary>Bytes per second received and sent over the network since the previous sample.</summary>
        public static double Down, Up;

        private static long lastIdle, lastBusy, lastRecv, lastSent;
        private static readonly Stopwatch clock = new Stopwatch();

        public static void Sample()
        {
            var m = new Native.MEMORYSTATUSEX();
            m.dwLength = (uint)Marshal.SizeOf(typeof(Native.MEMORYSTATUSEX));
            if (Native.GlobalMemoryStatusEx(ref m)) Ram = m.dwMemoryLoad;

            long idle, kernel, user;
            if (Native.GetSystemTimes(out idle, out kernel, out user))
            {
                long busy = kernel + user - idle;
                long total = (busy - lastBusy) + (idle - lastIdle);
                // The first sample has nothing before it, so it leaves the last figure in place.
                if (lastBusy + lastIdle > 0 && total > 0) Cpu = Math.Max(0, Math.Min(100, 100.0 * (busy - lastBusy) / total));
                lastIdle = idle;
                lastBusy = busy;
            }

            long recv = 0, sent = 0;
            try
            {
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    IPv4InterfaceStatistics s = n.GetIPv4Statistics();
                    recv += s.BytesReceived;
                    sent += s.BytesSent;
                }
            }
            catch { }
            double secs = clock.Elapsed.TotalSeconds;
            // A counter that went backwards (an adapter gone) gives 0 for that second, not a negative speed.
            if (clock.IsRunning && secs > 0)
            {
                Down = Math.Max(0, recv - lastRecv) / secs;
                Up = Math.Max(0, sent - lastSent) / secs;
            }
            lastRecv = recv;
            lastSent = sent;
            clock.Restart();
        }
    }
}
