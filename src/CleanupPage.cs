/*
 * Measures categories of removable files and deletes the ones the user ticks. Scan builds and
 * measures every category on a background thread and then rebuilds the checklist on the UI thread.
 * Clean works through the ticked categories in the background, posts a progress line for each, and
 * then calls Scan again. The busy flag is checked by both methods, so neither starts while the
 * other is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace SpeedDoctor
{
    // Junk files that can be measured and removed to free disk space.
    internal class CleanupPage : PageBase
    {
        private readonly FastList list = new FastList();
        private readonly Label status = Ui.Status();
        /// <summary>
        /// Kept in a field so Clean can disable it while cleaning.
        /// </summary>
        private readonly Button cleanBtn;

        /// <summary>
        /// Null until the first scan completes; Activated scans only then, and Clean does nothing
        /// before it.
        /// </summary>
        private List<JunkCategory> cats;
        /// <summary>
        /// Set while a scan or a clean runs in the background.
        /// </summary>
        private bool busy;

        public CleanupPage()
        {
            var head = Ui.Header("Clean Junk Files", "Delete temporary and leftover files to free up disk space. Your documents, photos and passwords are never touched.");

            var bar = Ui.Toolbar();
            cleanBtn = Ui.Btn("Clean selected", Theme.Good, delegate { Clean(); });
            bar.Controls.Add(cleanBtn);
            bar.Controls.Add(Ui.LightBtn("Scan again", delegate { Scan(); }));
            bar.Controls.Add(Ui.LightBtn("Advanced: Windows Disk Cleanup", delegate
            {
                // A failure to start the tool is ignored.
                try { Process.Start("cleanmgr.exe"); } catch { }
            }));

            list.CheckBoxes = true;
            list.Col("What", 280, false);
            list.Col("Size", 100, true);
            list.Col("Files", 70, true);
            list.Col("Details", 520, false);

            Ui.Stack(this, Ui.Pad(list), status, head, bar);
        }

        public override void Activated()
        {
            // Only the first visit scans; later visits keep the last results until "Scan again".
            if (cats == null) Scan();
        }

        private void Scan()
        {
            if (busy) return;
            busy = true;
            status.Text = "Scanning for junk files...";
            Ui.Bg(delegate
            {
                List<JunkCategory> categories = CleanupManager.Categories();
                // Every category is measured before being handed back, and the UI then reads Size
                // and Count from it.
                foreach (JunkCategory c in categories) CleanupManager.Measure(c);
                return categories;
            }, delegate(List<JunkCategory> found)
            {
                busy = false;
                // Names the user unticked in the current rows, taken before the rows are cleared
                // so a rescan keeps them unticked; on the first scan the set is empty.
                var previous = new HashSet<string>(list.Items.Cast<ListViewItem>().Where(i => !i.Checked).Select(i => ((JunkCategory)i.Tag).Name));
                cats = found;
                list.BeginUpdate();
                list.Items.Clear();
                foreach (JunkCategory c in found)
                {
                    var it = new ListViewItem(c.Name);
                    it.Tag = c;
                    ListHelp.Add(it, Ui.Size(c.Size), c.Size);
                    // Recycle categories show their count as "N items"; the numeric count is
                    // passed along too.
                    ListHelp.Add(it, c.Recycle ? c.Count + " items" : c.Count.ToString(), c.Count);
                    ListHelp.Add(it, c.Desc, null).ForeColor = Theme.Muted;
                    // A DefaultOn category the user unticked stays off after a rescan. A category
                    // that is not DefaultOn comes back unticked, even if the user had ticked it.
                    it.Checked = c.DefaultOn && !previous.Contains(c.Name);
                    list.Items.Add(it);
                }
                list.EndUpdate();
                // The total covers every category found, ticked or not.
                status.Text = "Found " + Ui.Size(found.Sum(x => x.Size)) + " of junk. Tick what you want to remove and press \"Clean selected\". Files that are in use are skipped automatically.";
            });
        }

        private void Clean()
        {
            if (busy || cats == null) return;
            List<JunkCategory> chosen = list.Items.Cast<ListViewItem>().Where(i => i.Checked).Select(i => (JunkCategory)i.Tag).ToList();
            if (chosen.Count == 0) { Ui.Info("Tick at least one item to clean."); return; }
            // The question is asked only when a Recycle category is ticked, and No cancels the
            // whole clean.
            if (chosen.Any(c => c.Recycle) && !Ui.Confirm("The Recycle Bin will be emptied - deleted files there can't be recovered afterwards. Continue?")) return;

            // This check is by name prefix; the tip is only advice, and cleaning goes on
            // afterwards.
            if (chosen.Any(c => c.Name.StartsWith("Web browser")))
            {
                bool browserOpen = Process.GetProcesses().Any(p => new[] { "chrome", "msedge", "firefox", "brave" }.Contains(p.ProcessName.ToLowerInvariant()));
                if (browserOpen) Ui.Info("Tip: close your web browser for a more complete clean. Files the browser is using will be skipped.");
            }

            busy = true;
            // "Scan again" stays enabled, but Scan returns at once while busy is set.
            cleanBtn.Enabled = false;
            status.Text = "Cleaning... please wait.";
            Ui.Bg(delegate
            {
                long gained = 0;
                foreach (JunkCategory c in chosen)
                {
                    string name = c.Name;
                    // The loop runs on a pool thread, so the status label is updated through Post.
                    // Name is copied so each posted delegate shows its own category.
                    Ui.Post(delegate { status.Text = "Cleaning: " + name + "..."; });
                    // Clean returns the bytes it freed, which are added up for the final message.
                    gained += CleanupManager.Clean(c);
                }
                return gained;
            }, delegate(long freed)
            {
                busy = false;
                cleanBtn.Enabled = true;
                // busy must be cleared first, or Scan would return at once. The rescan runs in the
                // background, so the message box is shown while it is still going.
                Scan();
                Ui.Info("Cleaning finished.\n\nFreed " + Ui.Size(freed) + " of disk space.");
            });
        }
    }
}
