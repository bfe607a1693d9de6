/*
 * Shows running processes grouped into apps, with actions to end a group or ask its processes to
 * release memory. Reload hands ProcessScanner.Scan to Ui.Bg with a completion callback, which
 * filters the result by the dropdown and search box and passes it to Fill. Fill rebuilds the list
 * while keeping the selection and scroll position. The busy and again flags collapse overlapping
 * reload requests into one extra scan. Flash holds an action's result in the status line for ten
 * seconds before the summary returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SpeedDoctor
{
    // ====================================================================
    // RUNNING APPS  (groups every program's processes into one friendly row)
    // ====================================================================

    internal class ProcessesPage : PageBase
    {
        /// <summary>
        /// The string parameter is marshalled as a Unicode string because of CharSet.Unicode.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);

        /// <summary>
        /// True from the start of a scan until its callback runs; Reload calls made in between only
        /// set again.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set when a reload is asked for during a scan, so the current filter and search are
        /// scanned again once it finishes.
        /// </summary>
        private bool again;
        /// <summary>
        /// An action result shown in the status line in place of the summary until flashUntil
        /// passes.
        /// </summary>
        private string flash;
        private DateTime flashUntil;
        private readonly FastList list = new FastList();
        private readonly ComboBox filter = new ComboBox();
        private readonly TextBox search = new TextBox();
        private readonly CheckBox auto = new CheckBox();
        private readonly Label status = Ui.Status();

        public ProcessesPage()
        {
            Panel hdr = Ui.Header("Running Apps", "Everything using your memory, processor and internet right now - in plain words. Select an app, then choose an action.");
            FlowLayoutPanel bar = Ui.Toolbar();
            bar.Controls.Add(Ui.Btn("End app", Theme.Bad, delegate { EndSelected(); }));
            bar.Controls.Add(Ui.Btn("Free its memory", Theme.Accent, delegate { TrimSelected(); }));
            bar.Controls.Add(Ui.LightBtn("Open file location", delegate
            {
                AppGroup g = list.SelectedTag as AppGroup;
                if (g != null) Ui.OpenFolderOf(g.Path);
            }));
            bar.Controls.Add(Ui.LightBtn("Refresh", delegate { Reload(); }));

            filter.DropDownStyle = ComboBoxStyle.DropDownList;
            filter.Items.AddRange(new object[] { "Show: Everything", "Show: Apps I opened", "Show: Hidden background apps", "Show: Using the internet", "Show: Windows parts" });
            filter.SelectedIndex = 0;
            filter.Width = Ui.S(220);
            filter.Margin = new Padding(Ui.S(12), Ui.S(4), Ui.S(6), 0);
            filter.SelectedIndexChanged += delegate { Reload(); };
            bar.Controls.Add(filter);

            search.Width = Ui.S(170);
            search.Margin = new Padding(Ui.S(4), Ui.S(4), Ui.S(6), 0);
            SetCue(search, "Search apps...");
            search.TextChanged += delegate { Reload(); };
            bar.Controls.Add(search);

            auto.Text = "Auto-refresh";
            auto.Checked = true;
            auto.AutoSize = true;
            auto.Margin = new Padding(Ui.S(6), Ui.S(7), 0, 0);
            bar.Controls.Add(auto);

            list.Col("App", 240, false);
            list.Col("Type", 140, false);
            list.Col("Memory", 90, true);
            list.Col("CPU", 60, true);
            list.Col("Internet", 100, true);
            list.Col("Advice", 300, false);
            // The initial sort is on column 2, Memory.
            list.SortBy(2, false);
            // A double-click goes through the same checks and confirmation as the End app button.
            list.DoubleClick += delegate { EndSelected(); };
            Ui.Stack(this, Ui.Pad(list), status, hdr, bar);
        }

        /// <summary>
        /// The message is sent from HandleCreated because SendMessage needs a live window handle,
        /// and it is sent again if the handle is ever recreated.
        /// </summary>
        public static void SetCue(TextBox t, string cue)
        {
            t.HandleCreated += delegate { SendMessage(t.Handle, 0x1501, (IntPtr)1, cue); };
        }

        public override void Activated() { Reload(); }

        public override void Tick(int n)
        {
            // The main window ticks once a second, so with Auto-refresh on this rescans every
            // third second; unchecking it stops only these periodic scans, not those from filter,
            // search or Refresh.
            if (auto.Checked && n % 3 == 0) Reload();
        }

        private void Reload()
        {
            // A request during a scan is remembered rather than queued, so any number of them
            // cause just one more scan.
            if (busy) { again = true; return; }
            busy = true;
            // Filter and search are read now and captured by the callback, so later changes apply
            // only after a rescan.
            int mode = filter.SelectedIndex;
            string q = search.Text.Trim();
            Ui.Bg<List<AppGroup>>(delegate { return ProcessScanner.Scan(); },
                delegate (List<AppGroup> all)
                {
                    busy = false;
                    // The outdated result is dropped, and a fresh scan starts with the filter and
                    // search as they are now.
                    if (again) { again = false; Reload(); return; }
                    IEnumerable<AppGroup> rows = all;
                    if (mode == 1) rows = rows.Where(g => g.Kind == "Open app");
                    if (mode == 2) rows = rows.Where(g => g.Kind == "Background app");
                    if (mode == 3) rows = rows.Where(g => g.Conns > 0);
                    // Mode 4 matches any Kind starting with "Windows", such as "Windows
                    // background", plus "Protected".
                    if (mode == 4) rows = rows.Where(g => g.Kind.StartsWith("Windows") || g.Kind == "Protected");
                    // Case-insensitive substring match over the display and internal names, so
                    // "note" finds a group whose Display or Name contains "Note".
                    if (q.Length > 0) rows = rows.Where(g => (g.Display + " " + g.Name).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
                    Fill(rows.ToList());
                    // While a flash is active the list still refreshes, but the summary is not
                    // written.
                    if (flash != null && DateTime.Now < flashUntil) { status.Text = flash; return; }
                    // These counts come from the unfiltered scan, so they do not change with the
                    // filter or search.
                    status.Text = all.Sum(g => g.Pids.Count) + " processes in " + all.Count + " apps  ·  "
                        + all.Count(g => g.Kind == "Background app") + " hidden background apps  ·  "
                        + all.Count(g => g.Conns > 0) + " apps using the internet  ·  Double-click an app to end it.";
                });
        }

        private void Flash(string msg)
        {
            flash = msg;
            flashUntil = DateTime.Now.AddSeconds(10);
            status.Text = msg;
        }

        /// <summary>
        /// Rebuilds every row from scratch; the selection is restored by group Name and the scroll
        /// position by the index of the top visible row.
        /// </summary>
        private void Fill(List<AppGroup> groups)
        {
            // Remembering the Name rather than the item lets the selection survive the rebuild;
            // each new row with that Name is selected.
            string sel = list.SelectedItems.Count > 0 ? ((AppGroup)list.SelectedItems[0].Tag).Name : null;
            int top = list.TopItem != null ? list.TopItem.Index : 0;
            list.BeginUpdate();
            list.Items.Clear();
            foreach (AppGroup g in groups)
            {
                // A group with three processes reads as its display name followed by "  (3)".
                var item = new ListViewItem(g.Display + (g.Pids.Count > 1 ? "  (" + g.Pids.Count + ")" : ""));
                item.Tag = g;
                item.UseItemStyleForSubItems = false;
                item.SubItems[0].Tag = null;
                ListHelp.Add(item, g.Kind, null);
                var m = ListHelp.Add(item, Ui.Size(g.Mem), g.Mem);
                // Above 1 GiB (1L << 30) memory shows in the bad colour, and above 400 MiB (400L
                // << 20) in the warning colour, so 600 MiB is a warning.
                if (g.Mem > 1L << 30) m.ForeColor = Theme.Bad; else if (g.Mem > 400L << 20) m.ForeColor = Theme.Warn;
                // Values under 0.05 read "0%"; otherwise one optional decimal is shown, so 12.34
                // gives "12.3%" and 8 gives "8%".
                var c = ListHelp.Add(item, g.Cpu < 0.05 ? "0%" : g.Cpu.ToString("0.#") + "%", g.Cpu);
                if (g.Cpu > 25) c.ForeColor = Theme.Bad;
                ListHelp.Add(item, g.Conns == 0 ? "-" : g.Conns + (g.Conns == 1 ? " connection" : " connections"), g.Conns);
                var a = ListHelp.Add(item, g.Advice, null);
                // Advice for Critical or Protected groups is muted; otherwise advice containing
                // "heavy" or "lot of" takes the warning colour.
                a.ForeColor = g.Critical || g.Kind == "Protected" ? Theme.Muted : (g.Advice.Contains("heavy") || g.Advice.Contains("lot of") ? Theme.Warn : Theme.Text);
                if (g.Critical) item.ForeColor = Theme.Muted;
                list.Items.Add(item);
                if (g.Name == sel) item.Selected = true;
            }
            // Sorting happens once, after all rows are added.
            list.Sort();
            list.EndUpdate();
            // Only the position is restored, so after sorting or filtering the top row may be a
            // different app; any exception from setting it is ignored.
            try { if (list.Items.Count > top) list.TopItem = list.Items[top]; } catch { }
        }

        private void EndSelected()
        {
            AppGroup g = list.SelectedTag as AppGroup;
            if (g == null) { Ui.Info("Select an app in the list first."); return; }
            // Critical and Protected groups are refused before any confirmation is shown.
            if (g.Critical || g.Kind == "Protected")
            {
                Ui.Info(g.Display + " is part of Windows or your security software.\n\nEnding it could make your PC freeze or restart, so RAY PC Speed Doctor won't close it.");
                return;
            }
            string extra = g.Kind == "Windows background"
                ? "\n\nThis is a Windows component. Windows may restart it automatically."
                : "";
            // Windows background groups get an extra note in the prompt that Windows may restart
            // them.
            if (!Ui.Confirm("End \"" + g.Display + "\"?\n\nAny unsaved work in this app will be lost." + extra)) return;
            // KillGroup returns the message to flash, and the following reload drops the ended app
            // from the list.
            Ui.Bg<string>(delegate { return ProcessScanner.KillGroup(g); },
                delegate (string msg) { Flash(msg); Reload(); });
        }

        private void TrimSelected()
        {
            AppGroup g = list.SelectedTag as AppGroup;
            if (g == null) { Ui.Info("Select an app in the list first."); return; }
            Ui.Bg<long>(delegate
            {
                long before = g.Mem;
                // Native.TrimProcess is called for each PID in the group, one after another.
                foreach (int pid in g.Pids) Native.TrimProcess(pid);
                return before;
            }, delegate (long before)
            {
                // The message is flashed, and then a rescan shows the new memory figures.
                Flash("Asked " + g.Display + " to release unused memory. It will keep running normally.");
                Reload();
            });
        }
    }
}
