using System.Drawing;
using System.Windows.Forms;

namespace SpeedDoctor
{
    // Home: the live state of the PC, and a button for each other page.
    internal class DashboardPage : PageBase
    {
        private readonly Label ram = Ui.Lbl("", Theme.Big, Theme.Text);
        private readonly Label cpu = Ui.Lbl("", Theme.Big, Theme.Text);
        private readonly Label net = Ui.Lbl("", Theme.H1, Theme.Text);
        private readonly Meter ramMeter = new Meter();
        private readonly Meter cpuMeter = new Meter();

        public DashboardPage()
        {
            var head = Ui.Header("Home", "How your PC is doing right now, and where to go to speed it up.");

            // Sizes itself to the three cards so the toolbar below sits right under them.
            var live = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(Ui.S(24), 0, Ui.S(24), Ui.S(10)) };
            live.Controls.Add(Card("Memory in use", ram, ramMeter));
            live.Controls.Add(Card("Processor (CPU)", cpu, cpuMeter));
            live.Controls.Add(Card("Internet  (download / upload)", net, null));

            var go = Ui.Toolbar();
            string[] pages = { "Running Apps", "Startup Apps", "Background Services", "Internet", "Clean Junk Files", "Remove Programs" };
            for (int i = 0; i < pages.Length; i++)
            {
                // Copied on each pass so every button keeps its own number; capturing i would make
                // all six buttons call Main.Go(7).
                int index = i + 1;
                go.Controls.Add(Ui.Btn(pages[i], Theme.Accent, delegate { Main.Go(index); }));
            }

            Ui.Stack(this, new Panel(), null, head, live, go);
        }

        /// <summary>
        /// Pass a null meter for a figure with no percentage; the card then shows only its title
        /// and value.
        /// </summary>
        private static Panel Card(string title, Label value, Meter meter)
        {
            var p = new Panel { Width = Ui.S(290), Height = Ui.S(120), BackColor = Color.White, Margin = new Padding(0, 0, Ui.S(14), Ui.S(10)) };
            var t = Ui.Lbl(title, Theme.H2, Theme.Muted);
            t.Location = new Point(Ui.S(16), Ui.S(12));
            value.Location = new Point(Ui.S(14), Ui.S(38));
            p.Controls.Add(t);
            p.Controls.Add(value);
            if (meter != null)
            {
                meter.SetBounds(Ui.S(16), Ui.S(94), Ui.S(258), Ui.S(10));
                p.Controls.Add(meter);
            }
            return p;
        }

        /// <summary>
        /// Only displays what SystemMonitor last sampled; it takes no sample itself.
        /// </summary>
        private void ShowLive()
        {
            ram.Text = SystemMonitor.Ram.ToString("0") + "%";
            ramMeter.Value = SystemMonitor.Ram;
            ramMeter.BarColor = Theme.ForPercent(SystemMonitor.Ram);
            cpu.Text = SystemMonitor.Cpu.ToString("0") + "%";
            cpuMeter.Value = SystemMonitor.Cpu;
            cpuMeter.BarColor = Theme.ForPercent(SystemMonitor.Cpu);
            net.Text = "↓ " + Ui.Speed(SystemMonitor.Down) + "  ↑ " + Ui.Speed(SystemMonitor.Up);
        }

        /// <summary>
        /// Refreshes at once so the page does not show stale or empty figures until the next tick.
        /// </summary>
        public override void Activated() { ShowLive(); }

        public override void Tick(int n) { ShowLive(); }
    }

    // Internet: download and upload speed over the last minute.
    internal class InternetPage : PageBase
    {
        private readonly LineGraph graph = new LineGraph();
        private readonly Label status = Ui.Status();

        public InternetPage()
        {
            var head = Ui.Header("Internet", "How fast this PC is downloading and uploading right now. Running Apps shows which apps are using the internet.");
            Ui.Stack(this, Ui.Pad(graph), status, head);
        }

        /// <summary>
        /// Adds one point per tick to each line and drops the oldest beyond graph.Points: with 60
        /// points, the 61st sample removes the first.
        /// </summary>
        public override void Tick(int n)
        {
            graph.A.Add(SystemMonitor.Down);
            graph.B.Add(SystemMonitor.Up);
            if (graph.A.Count > graph.Points) graph.A.RemoveRange(0, graph.A.Count - graph.Points);
            if (graph.B.Count > graph.Points) graph.B.RemoveRange(0, graph.B.Count - graph.Points);
            graph.Invalidate();
            status.Text = "Download: " + Ui.Speed(SystemMonitor.Down) + "    Upload: " + Ui.Speed(SystemMonitor.Up);
        }
    }
}
