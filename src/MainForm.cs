/*
 * Builds the main window: a left sidebar of navigation buttons above live memory, CPU and network
 * figures, plus a content panel that shows one page at a time. Each button is paired with a
 * factory, and Go builds that page on its first visit, caches it, hides the others and calls its
 * Activated. A one-second timer samples SystemMonitor, rewrites the sidebar text and passes a
 * running tick count to the page currently shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SpeedDoctor
{
    // ====================================================================
    // MAIN WINDOW: sidebar + pages
    // ====================================================================

    internal class MainForm : Form
    {
        private readonly Panel content = new Panel();
        private readonly List<NavButton> navs = new List<NavButton>();
        /// <summary>
        /// Factory for each button; it is called only the first time that button's page is opened.
        /// </summary>
        private readonly Dictionary<NavButton, Func<PageBase>> factories = new Dictionary<NavButton, Func<PageBase>>();
        /// <summary>
        /// Pages already built stay in this cache while hidden, so their state survives switching.
        /// </summary>
        private readonly Dictionary<NavButton, PageBase> pages = new Dictionary<NavButton, PageBase>();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private readonly Label sideRam;
        private readonly Label sideNet;
        /// <summary>
        /// The page that receives timer ticks; it is null until the first Go.
        /// </summary>
        private PageBase current;
        /// <summary>
        /// Count of timer ticks since the timer started; pages use it to act only on every Nth
        /// tick.
        /// </summary>
        private int ticks;

        public MainForm()
        {
            Ui.Host = this;
            Text = "RAY PC Speed Doctor";
            Font = Theme.Base;
            BackColor = Theme.Bg;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(Ui.S(1220), Ui.S(780));
            MinimumSize = new Size(Ui.S(1000), Ui.S(640));
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Sidebar
            var side = new Panel { Dock = DockStyle.Left, Width = Ui.S(230), BackColor = Theme.Side };
            var brand = new Label
            {
                Text = "RAY PC Speed Doctor",
                Font = new Font("Segoe UI Semibold", 12.5f),
                ForeColor = Color.White,
                Dock = DockStyle.Top,
                Height = Ui.S(70),
                Padding = new Padding(Ui.S(18), 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft,
            };
            var navStack = new Panel { Dock = DockStyle.Fill };

            var sideStats = new Panel { Dock = DockStyle.Bottom, Height = Ui.S(84) };
            sideRam = Ui.Lbl("", Theme.Small, Color.FromArgb(190, 200, 222));
            sideRam.Location = new Point(Ui.S(20), Ui.S(10));
            sideNet = Ui.Lbl("", Theme.Small, Color.FromArgb(190, 200, 222));
            sideNet.Location = new Point(Ui.S(20), Ui.S(32));
            var admin = Ui.Lbl("Running with admin rights", Theme.Small, Color.FromArgb(120, 200, 150));
            admin.Location = new Point(Ui.S(20), Ui.S(54));
            sideStats.Controls.Add(sideRam);
            sideStats.Controls.Add(sideNet);
            sideStats.Controls.Add(admin);

            // Docking is laid out from the back of the z-order forward, so the Fill panel added
            // first is placed last and takes the height left between the Top brand and the Bottom
            // stats.
            side.Controls.Add(navStack);
            side.Controls.Add(sideStats);
            side.Controls.Add(brand);

            // Pages are created on demand
            AddNav(navStack, "\uE80F", "Home", () => new DashboardPage());
            AddNav(navStack, "\uE7C4", "Running Apps", () => new ProcessesPage());
            AddNav(navStack, "\uE7E8", "Startup Apps", () => new StartupPage());
            AddNav(navStack, "\uE713", "Background Services", () => new ServicesPage());
            AddNav(navStack, "\uE774", "Internet", () => new InternetPage());
            AddNav(navStack, "\uE74D", "Clean Junk Files", () => new CleanupPage());
            AddNav(navStack, "\uE71D", "Remove Programs", () => new AppsPage());

            // Content is added before side for the same reason: side docks Left first and content
            // fills what remains.
            content.Dock = DockStyle.Fill;
            content.BackColor = Theme.Bg;
            Controls.Add(content);
            Controls.Add(side);

            // Live monitor
            timer.Interval = 1000;
            // A Windows Forms timer raises Tick on the UI thread, so the labels can be set
            // directly here.
            timer.Tick += delegate
            {
                ticks++;
                SystemMonitor.Sample();
                sideRam.Text = "Memory used: " + SystemMonitor.Ram.ToString("0") + "%   CPU: " + SystemMonitor.Cpu.ToString("0") + "%";
                sideNet.Text = "Internet:  ↓ " + Ui.Speed(SystemMonitor.Down) + "   ↑ " + Ui.Speed(SystemMonitor.Up);
                if (current != null) current.Tick(ticks);
            };
            SystemMonitor.Sample();
            // Navigation and the timer wait for Shown, so the first page loads only once the
            // window is on screen.
            Shown += delegate
            {
                timer.Start();
                int startPage = 0;
                string[] args = Environment.GetCommandLineArgs();
                // The loop stops one short of the end so args[i + 1] always exists; "--page 3"
                // opens the fourth page, a later "--page" overrides an earlier one, and an
                // unparsable value becomes 0.
                for (int i = 1; i < args.Length - 1; i++)
                    if (args[i] == "--page") int.TryParse(args[i + 1], out startPage);
                // Clamped to the seven buttons: "--page 99" opens Remove Programs and "--page -2"
                // opens Home.
                Go(navs[Math.Max(0, Math.Min(navs.Count - 1, startPage))]);
            };
        }

        private void AddNav(Panel parent, string glyph, string text, Func<PageBase> make)
        {
            var b = new NavButton(glyph, text);
            b.Dock = DockStyle.Top;
            b.Click += (s, e) => Go(b);
            parent.Controls.Add(b);
            // Bringing each new Top-docked button to the front makes it dock after the earlier
            // ones, so the buttons stack top to bottom in the order they were added.
            b.BringToFront();
            navs.Add(b);
            factories[b] = make;
        }

        /// <summary>
        /// Takes a 0-based position in the order the buttons were added; an index outside that
        /// range throws from the list indexer.
        /// </summary>
        public void Go(int index)
        {
            Go(navs[index]);
        }

        private void Go(NavButton b)
        {
            PageBase p;
            // On the first visit the page is built, given a back-reference to this form, cached
            // and added to content exactly once.
            if (!pages.TryGetValue(b, out p))
            {
                p = factories[b]();
                p.Main = this;
                pages[b] = p;
                content.Controls.Add(p);
            }
            // Every button is repainted so the previous highlight clears.
            foreach (NavButton n in navs)
            {
                n.Active = (n == b);
                n.Invalidate();
            }
            p.BringToFront();
            p.Visible = true;
            foreach (PageBase other in pages.Values)
                if (other != p) other.Visible = false;
            current = p;
            // Activated runs on every visit, including a repeat click on the active button, not
            // only when the page is first built.
            p.Activated();
        }
    }
}
