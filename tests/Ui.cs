using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the registry, the process list and the window system, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpeedDoctor.Tests
{
    internal static class UiHelp
    {
        /// <summary>Runs the window's message loop until the condition holds; fails after the time limit.</summary>
        public static void PumpUntil(Func<bool> done, int ms = 20000)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.ElapsedMilliseconds < ms, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                var t = c as T;
                if (t != null && (match == null || match(t))) return t;
                t = Find(c, match);
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>The page the main window shows now.</summary>
        public static PageBase Shown(MainForm f)
        {
            return f.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<PageBase>()).SingleOrDefault(p => p.Visible);
        }
    }
}
