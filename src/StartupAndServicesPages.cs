/*
 * Two pages list startup programs and background services, and change their start setting. Each
 * page reloads whenever it is activated: a loading delegate gathers entries from StartupManager or
 * ServiceManager, and a second delegate rebuilds the list control from that result. Buttons act on
 * the selected rows, ask for confirmation where the change is risky, write the change, then call
 * Reload so the list and status line show the new state. The startup page also matches entries
 * against running processes to show how much memory each one is using.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SpeedDoctor
{
    // Startup Apps
    // ---------------------------------------------------------------
    // Turning a program off does NOT uninstall it. It stops it opening
    // automatically when you sign in, and you can always start it
    // yourself afterwards - or switch it back on from here.
    //
    // Windows keeps each entry's enabled / disabled state in a separate
    // small piece of the registry called StartupApproved. This is the
    // same place Task Manager writes to when you disable something, so
    // a change made here shows up in Task Manager too.
    internal class StartupPage : PageBase
    {
        private readonly FastList list = new FastList();
        private readonly Label status = Ui.Status();

        public StartupPage()
        {
            var header = Ui.Header("Startup Apps",
                "Programs that open automatically when Windows starts. Turning them off makes your PC start faster " +
                "and saves memory.");

            var bar = Ui.Toolbar();
            // Set(false) and Set(true) act on every selected row, not only the focused one, which
            // is why MultiSelect is turned on below.
            bar.Controls.Add(Ui.Btn("Turn off", Theme.Bad, delegate { Set(false); }));
            bar.Controls.Add(Ui.Btn("Turn on", Theme.Good, delegate { Set(true); }));
            // This reloads the entries itself rather than using the rows on screen, so it acts on
            // whatever is enabled and not marked Keep at the moment of the click.
            bar.Controls.Add(Ui.Btn("Turn off all recommended", Theme.Accent, delegate { DisableRecommended(); }));
            bar.Controls.Add(Ui.LightBtn("Open file location", delegate
            {
                var e = list.SelectedTag as StartupEntry;
                if (e != null) Ui.OpenFolderOf(e.Exe);
            }));
            bar.Controls.Add(Ui.LightBtn("Refresh", delegate { Reload(); }));

            list.Col("Program", 230, false);
            list.Col("Status", 80, false);
            list.Col("Publisher", 170, false);
            list.Col("Using memory now", 120, true);
            list.Col("Advice", 260, false);
            list.Col("Command", 360, false);
            // Column index 1 is the Status column; its cells get 0 for On and 1 for Off as their
            // third argument in Reload.
            list.SortBy(1, true);
            list.MultiSelect = true;

            var note = Ui.Lbl("Turning a program off does not uninstall it - you can still open it yourself, and turn it " +
                              "back on here any time.", Theme.Small, Theme.Muted);
            note.Padding = new Padding(Ui.S(25), 0, 0, Ui.S(4));

            Ui.Stack(this, Ui.Pad(list), status, header, bar, note);
        }

        public override void Activated() { Reload(); }

        private void Reload()
        {
            // The loading delegate returns a tuple whose type matches the parameter of the filling
            // delegate; the two must change together.
            Ui.Bg(delegate
            {
                var entries = StartupManager.Load();
                var apps = ProcessScanner.Scan();
                // Keys are StartupEntry objects compared by reference, so two entries with the
                // same name or exe still get separate totals.
                var mem = new Dictionary<StartupEntry, long>();
                foreach (var e in entries)
                {
                    long m = 0;
                    // An entry whose exe could not be worked out gets 0 and is shown as "-".
                    if (!string.IsNullOrEmpty(e.Exe))
                        foreach (var a in apps)
                            if (a.Path != null && string.Equals(a.Path, e.Exe, StringComparison.OrdinalIgnoreCase))
                                m += a.Mem;
                    mem[e] = m;
                }
                return Tuple.Create(entries, mem);
            }, delegate(Tuple<List<StartupEntry>, Dictionary<StartupEntry, long>> r)
            {
                list.BeginUpdate();
                list.Items.Clear();
                foreach (var e in r.Item1)
                {
                    // With a description the row reads, for example, "Music Player  (MusicApp)";
                    // without one it shows just the entry name.
                    var item = new ListViewItem(string.IsNullOrEmpty(e.Description) ? e.Name : e.Description + "  (" + e.Name + ")");
                    item.Tag = e;
                    // Needed so each sub-item can keep its own ForeColor set below instead of
                    // taking the row's colour.
                    item.UseItemStyleForSubItems = false;

                    var st = ListHelp.Add(item, e.Enabled ? "On" : "Off", e.Enabled ? 0 : 1);
                    st.ForeColor = e.Enabled ? Theme.Good : Theme.Muted;

                    ListHelp.Add(item, e.Company, null);
                    long m = r.Item2[e];
                    ListHelp.Add(item, m > 0 ? Ui.Size(m) : "-", m);
                    // A disabled entry shows "Turned off" instead of its advice, since the advice
                    // is about whether to turn it off.
                    var adv = ListHelp.Add(item, e.Enabled ? e.Advice : "Turned off", null);
                    // Only enabled entries not marked Keep get the warning colour; these are the
                    // ones the status line counts as safe to turn off.
                    adv.ForeColor = e.Keep ? Theme.Muted : (e.Enabled ? Theme.Warn : Theme.Muted);
                    ListHelp.Add(item, e.Command, null).ForeColor = Theme.Muted;
                    list.Items.Add(item);
                }
                list.Sort();
                list.EndUpdate();

                int on = r.Item1.Count(e => e.Enabled);
                // Counted with the same test DisableRecommended uses, so the number in the status
                // line matches what that button would turn off.
                int safe = r.Item1.Count(e => e.Enabled && !e.Keep);
                status.Text = on + " of " + r.Item1.Count + " startup programs are on. " +
                              (safe > 0 ? safe + " can probably be turned off." : "Nice and lean!") +
                              "  Changes take effect the next time you start your PC.";
            });
        }

        private void Set(bool enabled)
        {
            var sel = list.SelectedItems.Cast<ListViewItem>().Select(i => (StartupEntry)i.Tag).ToList();
            if (sel.Count == 0) { Ui.Info("Select one or more programs first (hold Ctrl to pick several)."); return; }

            // The confirmation is only asked when turning off and at least one selected entry is
            // marked Keep; turning on never asks.
            if (!enabled && sel.Any(e => e.Keep))
                if (!Ui.Confirm("Some selected items look like hardware drivers or security software:\n\n" +
                               string.Join("\n", sel.Where(e => e.Keep).Select(e => "  • " + e.Name)) +
                               "\n\nTurning these off can stop sound, touchpad or protection features. Continue anyway?"))
                    return;

            // Each entry is written on its own, so one failure does not stop the rest; done counts
            // successes and err keeps only the last failure's message.
            int done = 0;
            string err = null;
            foreach (var e in sel)
                try { StartupManager.SetEnabled(e, enabled); done++; }
                catch (Exception ex) { err = ex.Message; }
            Reload();
            status.Text = done + " program(s) turned " + (enabled ? "on." : "off.") + (err != null ? "  Some failed: " + err : "");
        }

        private void DisableRecommended()
        {
            Ui.Bg(delegate
            {
                return StartupManager.Load().Where(e => e.Enabled && !e.Keep).ToList();
            }, delegate(List<StartupEntry> items)
            {
                // An empty result ends here without a confirmation dialog or a reload.
                if (items.Count == 0) { Ui.Info("Nothing to turn off - your startup list is already lean."); return; }
                if (!Ui.Confirm("Turn off these " + items.Count + " startup programs?\n\n" +
                               string.Join("\n", items.Select(e => "  • " + (string.IsNullOrEmpty(e.Description) ? e.Name : e.Description))) +
                               "\n\nHardware drivers and security software are left on. You can turn any of these back on later."))
                    return;
                // Failures while turning entries off are ignored here, so some of the confirmed
                // items may stay on; Reload then shows their real state.
                foreach (var e in items)
                    try { StartupManager.SetEnabled(e, false); } catch { }
                Reload();
            });
        }
    }

    // Background Services
    // ---------------------------------------------------------------
    // A Windows service is a program that runs without a window - printing,
    // syncing, checking for updates. Several run by default that an
    // ordinary home PC does not need, and each one takes memory and
    // sometimes internet.
    //
    // A changed setting can be put back with "Restore original".
    internal class ServicesPage : PageBase
    {
        private readonly FastList list = new FastList();
        private readonly Label status = Ui.Status();
        private readonly CheckBox onlyRunning = new CheckBox();

        public ServicesPage()
        {
            var header = Ui.Header("Background Services",
                "Services run silently in the background. Some are optional and waste memory, CPU or internet on " +
                "most PCs.");

            var bar = Ui.Toolbar();
            // The numbers are service start types: 4 is disabled, 3 is manual, as listed on
            // SvcEntry.Start.
            bar.Controls.Add(Ui.Btn("Turn off", Theme.Bad, delegate { Change(4); }));
            bar.Controls.Add(Ui.Btn("Start only when needed (Manual)", Theme.Accent, delegate { Change(3); }));
            bar.Controls.Add(Ui.Btn("Restore original", Theme.Good, delegate { Restore(); }));
            bar.Controls.Add(Ui.LightBtn("Refresh", delegate { Reload(); }));
            onlyRunning.Text = "Only show running";
            onlyRunning.AutoSize = true;
            onlyRunning.Margin = new Padding(Ui.S(10), Ui.S(7), 0, 0);
            // Changing the filter reloads all services again rather than just hiding rows.
            onlyRunning.CheckedChanged += delegate { Reload(); };
            bar.Controls.Add(onlyRunning);

            list.Col("Service", 250, false);
            list.Col("Status", 80, false);
            list.Col("Starts", 130, false);
            list.Col("Advice", 260, false);
            list.Col("What it does", 480, false);
            list.ShowGroups = true;

            Ui.Stack(this, Ui.Pad(list), status, header, bar);
        }

        public override void Activated() { Reload(); }

        private void Reload()
        {
            // The check box is read once here, before loading, so the filling delegate uses the
            // value from the moment the reload began.
            bool only = onlyRunning.Checked;
            status.Text = "Loading services...";
            Ui.Bg(delegate { return ServiceManager.Load(); }, delegate(List<SvcEntry> all)
            {
                list.BeginUpdate();
                list.Items.Clear();
                list.Groups.Clear();
                var groups = new Dictionary<string, ListViewGroup>();
                // Ordering puts "Optional Windows services" first, then sorts by title; because
                // groups are added the first time they are seen, that group also becomes the first
                // group in the list.
                foreach (var s in all.OrderBy(x => x.Group == "Optional Windows services" ? 0 : 1).ThenBy(x => x.Title))
                {
                    // The running filter only hides rows, so the count in the status line below
                    // still covers every loaded service.
                    if (only && s.Status != "Running") continue;
                    ListViewGroup g;
                    // A group is created the first time a group name appears and reused for later
                    // services with the same name.
                    if (!groups.TryGetValue(s.Group, out g)) { g = new ListViewGroup(s.Group); groups[s.Group] = g; list.Groups.Add(g); }

                    var item = new ListViewItem(s.Title, g);
                    item.Tag = s;
                    item.UseItemStyleForSubItems = false;
                    ListHelp.Add(item, s.Status, null).ForeColor = s.Status == "Running" ? Theme.Good : Theme.Muted;
                    // The star marks a service that has a backup and so can be put back with
                    // "Restore original".
                    ListHelp.Add(item, ServiceManager.StartText(s) + (s.HasBackup ? " *" : ""), null);
                    var adv = ListHelp.Add(item, s.Start == 4 ? "Already off" : s.Advice, null);
                    // Advice starting with "Keep" and services already off are muted; everything
                    // else gets the warning colour.
                    adv.ForeColor = (s.Start == 4 || s.Advice.StartsWith("Keep")) ? Theme.Muted : Theme.Warn;
                    ListHelp.Add(item, s.Desc, null).ForeColor = Theme.Muted;
                    list.Items.Add(item);
                }
                list.EndUpdate();
                status.Text = all.Count(e => e.Status == "Running") + " of these services are running.  * = changed by " +
                              "RAY PC Speed Doctor (can be restored).  Some changes fully apply after a restart.";
            });
        }

        private void Change(int start)
        {
            // Only one service is acted on, taken from the selected row's tag.
            var e = list.SelectedTag as SvcEntry;
            if (e == null) { Ui.Info("Select a service first."); return; }
            // The same "Keep" prefix that mutes the advice colour adds a warning to the
            // confirmation text.
            string warn = e.Advice.StartsWith("Keep")
                ? "\n\nWARNING: this looks like hardware, security or licence software. Turning it off may break that program."
                : "";
            if (!Ui.Confirm((start == 4 ? "Turn off \"" : "Set \"") + e.Title + (start == 4 ? "\"?" : "\" to start only when needed?") +
                            "\n\n" + e.Desc + warn + "\n\nYou can undo this with \"Restore original\"."))
                return;
            status.Text = "Working...";
            Ui.Bg(delegate { return ServiceManager.SetStart(e, start); }, delegate(string msg)
            {
                Reload();
                status.Text = msg;
            });
        }

        private void Restore()
        {
            var e = list.SelectedTag as SvcEntry;
            if (e == null) { Ui.Info("Select a service first."); return; }
            // Restore does not ask for confirmation; the message returned by
            // ServiceManager.Restore is shown after the list reloads.
            Ui.Bg(delegate { return ServiceManager.Restore(e); }, delegate(string msg)
            {
                Reload();
                status.Text = msg;
            });
        }
    }
}
