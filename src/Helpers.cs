/*
 * Shared building blocks for the pages. Theme holds colours and fonts. Ui scales sizes to the
 * screen DPI, builds the buttons, labels and panels, stacks them with docking, runs work on the
 * thread pool and hands results back to the UI thread, and formats sizes and speeds. Bg and Post
 * marshal through Ui.Host and swallow the exception if BeginInvoke fails, so Host must be a form
 * with a created handle before they are used. Shell runs a console tool without a window and
 * captures its output. Meter draws a rounded progress bar.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SpeedDoctor
{
    /// <summary>Colours and fonts shared by every page.</summary>
    internal static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(243, 245, 250);
        public static readonly Color Border = Color.FromArgb(222, 227, 237);
        public static readonly Color Side = Color.FromArgb(21, 29, 50);
        public static readonly Color SideHover = Color.FromArgb(35, 47, 78);
        public static readonly Color Accent = Color.FromArgb(47, 118, 237);
        public static readonly Color Good = Color.FromArgb(30, 158, 88);
        public static readonly Color Warn = Color.FromArgb(226, 135, 25);
        public static readonly Color Bad = Color.FromArgb(214, 68, 68);
        public static readonly Color Text = Color.FromArgb(28, 33, 44);
        public static readonly Color Muted = Color.FromArgb(105, 114, 132);
        public static readonly Color Track = Color.FromArgb(230, 234, 243);

        public static readonly Font Base = new Font("Segoe UI", 9.75f);
        public static readonly Font Small = new Font("Segoe UI", 8.75f);
        public static readonly Font Bold = new Font("Segoe UI Semibold", 9.75f);
        public static readonly Font H1 = new Font("Segoe UI Semibold", 17f);
        public static readonly Font H2 = new Font("Segoe UI Semibold", 12f);
        public static readonly Font Big = new Font("Segoe UI Semibold", 22f);
        public static readonly Font Nav = new Font("Segoe UI", 10.5f);
        public static readonly Font Icon = new Font("Segoe MDL2 Assets", 12f);

        /// <summary>
        /// Thresholds: 85 and up is Bad, 65 up to 85 is Warn, and everything lower is Good. For
        /// example, 70 gives Warn. NaN fails both tests and gives Good.
        /// </summary>
        public static Color ForPercent(double p)
        {
            if (p >= 85) return Bad;
            if (p >= 65) return Warn;
            return Good;
        }
    }

    /// <summary>Small helpers for building the flat dashboard UI.</summary>
    internal static class Ui
    {
        /// <summary>
        /// Owner of the message boxes and target of BeginInvoke in Bg and Post.
        /// </summary>
        public static Form Host;
        /// <summary>
        /// -1 means not measured yet; S measures on its first call and reuses the result.
        /// </summary>
        private static float scale = -1;
        public static int S(int v)
        {
            if (scale < 0)
            {
                // 96 DPI is scale 1, so at 144 DPI S(10) returns 15.
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f;
            }
            // Rounds to the nearest pixel: at 120 DPI the scale is 1.25, so S(7) is 8.75 and
            // becomes 9.
            return (int)Math.Round(v * scale);
        }

        public static Button Btn(string text, Color back, EventHandler click)
        {
            var b = new Button();
            b.Text = text;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = back;
            b.ForeColor = Color.White;
            b.Font = Theme.Bold;
            b.Cursor = Cursors.Hand;
            b.AutoSize = true;
            // The button grows and shrinks to fit its text plus padding.
            b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.Padding = new Padding(S(10), S(4), S(10), S(4));
            b.Margin = new Padding(0, 0, S(8), S(6));
            b.UseVisualStyleBackColor = false;
            // A null handler gives a button with no click action.
            if (click != null) b.Click += click;
            return b;
        }

        public static Button LightBtn(string text, EventHandler click)
        {
            Button b = Btn(text, Color.White, click);
            b.ForeColor = Theme.Text;
            b.Font = Theme.Base;
            // Replaces the zero border set by Btn, so the white button still shows an edge.
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = Theme.Border;
            return b;
        }

        public static Label Lbl(string text, Font f, Color c)
        {
            // UseMnemonic is false so an "&" in the text is shown as is, not as an access key.
            return new Label { Text = text, Font = f, ForeColor = c, AutoSize = true, UseMnemonic = false, BackColor = Color.Transparent };
        }

        public static Panel Header(string title, string subtitle)
        {
            var p = new Panel();
            // Fixed height, with title and subtitle placed at absolute, DPI-scaled positions
            // inside.
            p.Height = S(76);
            p.BackColor = Theme.Bg;
            var h = Lbl(title, Theme.H1, Theme.Text);
            h.Location = new Point(S(22), S(12));
            var s = Lbl(subtitle, Theme.Base, Theme.Muted);
            s.Location = new Point(S(25), S(48));
            p.Controls.Add(h);
            p.Controls.Add(s);
            return p;
        }

        /// <summary>A wrapping row of command buttons that sits between the header and the list.</summary>
        public static FlowLayoutPanel Toolbar()
        {
            // AutoSize lets the height follow the number of wrapped button rows.
            return new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Padding = new Padding(S(24), S(2), S(24), S(4)),
                BackColor = Theme.Bg
            };
        }

        public static Label Status()
        {
            // AutoSize is off with a fixed height, so the docked strip keeps its height whatever
            // the text.
            return new Label
            {
                AutoSize = false,
                Height = S(30),
                Padding = new Padding(S(24), 0, S(24), 0),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Theme.Muted,
                Font = Theme.Base
            };
        }

        /// <summary>Pads the main content area (scroll panel, list, ...) against the window edges.</summary>
        public static Panel Pad(Control inner)
        {
            var p = new Panel();
            p.Padding = new Padding(S(24), S(2), S(24), 0);
            p.BackColor = Theme.Bg;
            inner.Dock = DockStyle.Fill;
            p.Controls.Add(inner);
            return p;
        }

        /// <summary>Distributes a set of controls: <paramref name="fill"/> takes the remaining space, <paramref name="bottom"/> docks at the bottom and the top bars are stacked from the top in the given order.</summary>
        public static void Stack(Control parent, Control fill, Control bottom, params Control[] tops)
        {
            // WinForms lays out docked controls from the last added to the first. Adding fill
            // first lets it take only the space left over. Adding tops in reverse puts tops[0] at
            // the very top: Stack(this, list, status, head, bar) places head above bar.
            fill.Dock = DockStyle.Fill;
            parent.Controls.Add(fill);
            if (bottom != null)
            {
                bottom.Dock = DockStyle.Bottom;
                parent.Controls.Add(bottom);
            }
            for (int i = tops.Length - 1; i >= 0; i--)
            {
                tops[i].Dock = DockStyle.Top;
                parent.Controls.Add(tops[i]);
            }
        }

        /// <summary>Runs <paramref name="work"/> in the background and calls <paramref name="done"/> with the result at the UI thread.</summary>
        public static void Bg<T>(Func<T> work, Action<T> done)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                // r stays at its default when work throws; it is then never passed on.
                T r = default(T);
                Exception err = null;
                // Exceptions from work are caught on the pool thread and reported on the UI
                // thread.
                try { r = work(); }
                catch (Exception ex) { err = ex; }
                try
                {
                    // BeginInvoke throws if Host is null or its handle is not created. The catch
                    // below swallows that, and done is then never called.
                    Host.BeginInvoke((MethodInvoker)delegate
                    {
                        // On error a warning box is shown and done is skipped.
                        if (err != null)
                        {
                            MessageBox.Show(Host, "Something went wrong:\n\n" + err.Message, "RAY PC Speed Doctor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        if (done != null) done(r);
                    });
                }
                catch { }
            });
        }

        /// <summary>Runs <paramref name="a"/> at the UI thread (safe from background work).</summary>
        public static void Post(MethodInvoker a)
        {
            // Same silent failure as in Bg when Host cannot accept the call.
            try { Host.BeginInvoke(a); } catch { }
        }

        public static bool Confirm(string text)
        {
            return MessageBox.Show(Host, text, "RAY PC Speed Doctor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        public static void Info(string text)
        {
            MessageBox.Show(Host, text, "RAY PC Speed Doctor", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Formats a byte count the way people expect.</summary>
        public static string Size(double bytes)
        {
            // Below 1024 bytes the size is shown in B, below 1 MiB in whole KB, below 1 GiB in MB
            // with at most one decimal, and otherwise in GB with one or two decimals. For example,
            // 5,000,000 bytes is about 4.77 MiB and shows as "4.8 MB".
            if (bytes < 1024) return bytes.ToString("0") + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024).ToString("0") + " KB";
            if (bytes < 1024d * 1024 * 1024) return (bytes / 1024 / 1024).ToString("0.#") + " MB";
            return (bytes / 1024 / 1024 / 1024).ToString("0.0#") + " GB";
        }

        public static string Speed(double bytesPerSec)
        {
            // Converts bytes to bits and uses decimal units. For example, 250,000 bytes/s gives
            // "2.0 Mbps", while 50,000 bytes/s is 0.4 Mbps, under 1, and shows as "400 Kbps".
            double mbps = bytesPerSec * 8 / 1000000;
            return mbps >= 1 ? mbps.ToString("0.0") + " Mbps" : (bytesPerSec * 8 / 1000).ToString("0") + " Kbps";
        }

        public static void OpenFolderOf(string path)
        {
            if (string.IsNullOrEmpty(path)) { Info("The location of this item is not known."); return; }
            // "/select," opens Explorer with the item highlighted; the path is quoted for spaces,
            // and failures are ignored.
            try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
        }
    }

    /// <summary>Runs tools and reads their output (no console window pops up).</summary>
    internal static class Shell
    {
        /// <summary>Returns the process exit code; captures stdout+stderr into <paramref name="output"/>.</summary>
        public static int Run(string file, string args, out string output, int timeoutMs = 180000)
        {
            var psi = new ProcessStartInfo(file, args);
            // Redirecting the output streams needs UseShellExecute off.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            var err = new StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                // Stderr is collected asynchronously while stdout is read on this thread. Reading
                // both streams synchronously on one thread can deadlock once the unread stream's
                // pipe buffer fills.
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) err.AppendLine(e.Data); };
                p.Start();
                p.BeginErrorReadLine();
                string o = p.StandardOutput.ReadToEnd();
                // The timeout only applies after stdout closes, because ReadToEnd blocks until
                // then. After a kill, -1 is returned if the process has still not exited. Once it
                // has exited, the untimed wait lets the last stderr lines reach the builder.
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(); } catch { }
                }
                else p.WaitForExit();
                // Stdout text comes first, then stderr lines, trimmed as one string.
                output = (o + err.ToString()).Trim();
                return p.HasExited ? p.ExitCode : -1;
            }
        }

        public static string PowerShell(string script, out int code)
        {
            string outp;
            // Wraps the script in double quotes and escapes the quotes inside with a backslash, so
            // Write-Output "hi" becomes -Command "Write-Output \"hi\"". The exit code comes back
            // through code, and Run's default timeout applies.
            code = Run("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"", out outp);
            return outp;
        }
    }

    /// <summary>A thin, double-buffered progress bar.</summary>
    internal class Meter : Control
    {
        /// <summary>
        /// Always kept within 0 to 100 by the setter.
        /// </summary>
        private double v;
        public double Value
        {
            get { return v; }
            // For example, 130 is stored as 100 and -5 as 0; Invalidate repaints the bar with the
            // new value.
            set { v = Math.Max(0, Math.Min(100, value)); Invalidate(); }
        }
        /// <summary>
        /// A public field, so changing it does not repaint the bar until something else invalidates
        /// it.
        /// </summary>
        public Color BarColor = Theme.Accent;

        public Meter()
        {
            // User painting into a double buffer avoids flicker, and ResizeRedraw repaints the
            // whole bar on every resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            Height = Ui.S(10);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Clearing with the parent's colour makes the corners outside the rounded shape blend
            // with what is behind.
            g.Clear(Parent != null ? Parent.BackColor : Color.White);
            // Width - 1 and Height - 1 keep the right and bottom edges inside the control.
            var rect = new RectangleF(0, 0, Width - 1, Height - 1);
            FillRound(g, Theme.Track, rect);
            // For example, Width 201 at value 25 gives w = 50.
            float w = (float)((Width - 1) * v / 100.0);
            // The filled part is drawn only once it is at least as wide as it is tall, since its
            // two end arcs each have a diameter equal to the height; smaller values show only the
            // track.
            if (w >= Height) FillRound(g, BarColor, new RectangleF(0, 0, w, Height - 1));
        }

        private static void FillRound(Graphics g, Color c, RectangleF r)
        {
            // The ends are half circles with a diameter equal to the height. The left arc sweeps
            // from 90 to 270 degrees, and the right arc from 270 round to 90.
            float d = r.Height;
            using (var path = new GraphicsPath())
            {
                path.AddArc(r.X, r.Y, d, d, 90, 180);
                path.AddArc(r.Right - d, r.Y, d, d, 270, 180);
                path.CloseFigure();
                using (var br = new SolidBrush(c)) g.FillPath(br, path);
            }
        }
    }
}
