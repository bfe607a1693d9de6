using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SpeedDoctor.Tests
{
    public class HomeTests
    {
        [Fact]
        public void HomeButtonOpensItsPage()
        {
            using (var f = new MainForm())
            {
                f.Show();
                UiHelp.PumpUntil(() => UiHelp.Shown(f) is DashboardPage);
                UiHelp.Find<Button>(UiHelp.Shown(f), b => b.Text == "Clean Junk Files").PerformClick();
                UiHelp.PumpUntil(() => UiHelp.Shown(f) is CleanupPage);
            }
        }

        [Fact]
        public void InternetGraphKeepsTheLastPointsSamples()
        {
            var page = new InternetPage();
            var graph = UiHelp.Find<LineGraph>(page);
            // Both series must end with exactly Points samples after 75 ticks. When Points is
            // below 75, this means older samples are dropped.
            for (int i = 1; i <= 75; i++) page.Tick(i);
            Assert.Equal(graph.Points, graph.A.Count);
            Assert.Equal(graph.Points, graph.B.Count);
        }

        [Fact]
        public void MonitorGivesPercentages()
        {
            // Samples twice with a pause, so values measured over an interval have one to cover.
            SystemMonitor.Sample();
            Thread.Sleep(300);
            SystemMonitor.Sample();
            // The lower bound of 0.001 requires some RAM use to be reported, not zero.
            Assert.InRange(SystemMonitor.Ram, 0.001, 100);
            Assert.InRange(SystemMonitor.Cpu, 0, 100);
            Assert.True(SystemMonitor.Down >= 0 && SystemMonitor.Up >= 0);
        }
    }
}
