using System;
using Xunit;

namespace SpeedDoctor.Tests
{
    public class FrameTests
    {
        [Fact]
        public void EveryPageOpensFromTheMainWindow()
        {
            // The order must match the index that Go takes.
            Type[] pages = { typeof(DashboardPage), typeof(ProcessesPage), typeof(StartupPage), typeof(ServicesPage), typeof(InternetPage), typeof(CleanupPage), typeof(AppsPage) };
            using (var f = new MainForm())
            {
                f.Show();
                // The dashboard must be showing before navigation starts.
                UiHelp.PumpUntil(() => UiHelp.Shown(f) is DashboardPage);
                for (int i = 0; i < pages.Length; i++)
                {
                    f.Go(i);
                    UiHelp.PumpUntil(() => UiHelp.Shown(f) != null && UiHelp.Shown(f).GetType() == pages[i]);
                    // Lets the page's background load finish; a failure there would stop on its error box.
                    var until = DateTime.Now.AddSeconds(2);
                    UiHelp.PumpUntil(() => DateTime.Now > until);
                }
            }
        }
    }
}
