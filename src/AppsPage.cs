/*
 * Lists installed software from one of two sources, chosen by a pair of radio buttons, and lets
 * the user uninstall the selected entry. Each source is fetched on a background thread through
 * Ui.Bg and cached in its own field. LoadList fetches only when the cache for the checked source
 * is null. ShowList rebuilds the rows from that cache, filtered by the search box. Refresh and a
 * finished built-in app removal set the caches to null so they are reloaded. Uninstall removes
 * built-in apps in the background but only starts the uninstaller of a desktop program.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SpeedDoctor
{
    // Installed desktop programs + built-in Windows apps.
    internal class AppsPage : PageBase
    {
        /// <summary>
        /// Cache for the desktop-program source; null means not loaded, which makes LoadList fetch
        /// it.
        /// </summary>
        private List<InstalledApp> programs;
        /// <summary>
        /// Cache for the built-in app source; it is also set to null after a removal so the list is
        /// fetched again.
        /// </summary>
        private List<InstalledApp> store;
        private readonly FastList list = new FastList();
        private readonly Label status = Ui.Status();
        private readonly RadioButton rbPrograms = new RadioButton();
        private readonly RadioButton rbStore = new RadioButton();
        private readonly TextBox search = new TextBox();

        public AppsPage()
        {
            var head = Ui.Header("Remove Programs", "Uninstall software you don't use, including apps that came pre-installed with Windows or your PC.");

            var bar = Ui.Toolbar();
            bar.Controls.Add(Ui.Btn("Uninstall selected", Theme.Bad, delegate { Uninstall(); }));
            // Clearing both caches forces a fetch of the checked source now, and of the other one
            // when its radio button is next checked.
            bar.Controls.Add(Ui.LightBtn("Refresh", delegate { programs = null; store = null; LoadList(); }));

            rbPrograms.Text = "Desktop programs";
            rbStore.Text = "Built-in Windows apps";
            foreach (RadioButton rb in new RadioButton[] { rbPrograms, rbStore })
            {
                rb.AutoSize = true;
                rb.Margin = new Padding(Ui.S(12), Ui.S(7), 0, 0);
                // CheckedChanged fires on the button losing the check as well as on the one
                // gaining it; the Checked test lets only the newly selected one load.
                rb.CheckedChanged += delegate(object s, EventArgs e) { if (((RadioButton)s).Checked) LoadList(); };
                bar.Controls.Add(rb);
            }
            // This raises CheckedChanged, so LoadList already runs for the desktop-program source
            // during construction.
            rbPrograms.Checked = true;

            search.Width = Ui.S(200);
            search.Margin = new Padding(Ui.S(16), Ui.S(4), 0, 0);
            ProcessesPage.SetCue(search, "Search programs...");
            // Filtering only re-reads the cached list and never starts a fetch.
            search.TextChanged += delegate { ShowList(); };
            bar.Controls.Add(search);

            list.Col("Name", 340, false);
            list.Col("Publisher", 200, false);
            list.Col("Size", 90, true);
            list.Col("Installed", 100, true);
            list.Col("Note", 260, false);
            list.SortBy(0, true);
            // Single selection matches Uninstall, which acts on the one SelectedTag.
            list.MultiSelect = false;
            list.DoubleClick += delegate { Uninstall(); };

            // Stack docks the padded list as the fill, status at the bottom, and head above bar at
            // the top.
            Ui.Stack(this, Ui.Pad(list), status, head, bar);
        }

        public override void Activated()
        {
            LoadList();
        }

        private void LoadList()
        {
            // Captured in a local so the callback fills the cache of the source that was
            // requested, even if the user switches radio buttons while the fetch runs.
            bool wantStore = rbStore.Checked;
            List<InstalledApp> cached = wantStore ? store : programs;
            if (cached != null)
            {
                ShowList();
                return;
            }
            status.Text = "Loading list of " + (wantStore ? "built-in apps" : "programs") + "...";
            // Clears the rows at once so the other source's rows are not shown while this one
            // loads.
            list.Items.Clear();
            // If the fetch throws, Bg shows the error and skips this callback, so the cache stays
            // null and the next LoadList tries again.
            Ui.Bg(delegate { return wantStore ? AppManager.StoreApps() : AppManager.Programs(); }, delegate(List<InstalledApp> result)
            {
                if (wantStore) store = result; else programs = result;
                ShowList();
            });
        }

        private void ShowList()
        {
            List<InstalledApp> src = rbStore.Checked ? store : programs;
            // Nothing is loaded yet for the checked source; the pending load's callback calls
            // ShowList when it finishes.
            if (src == null) return;
            string needle = search.Text.Trim();
            list.BeginUpdate();
            list.Items.Clear();
            foreach (InstalledApp a in src)
            {
                // Matches the trimmed text anywhere in name, a space and publisher, ignoring case.
                // For example, "paint micro" matches name "Paint" with publisher "Microsoft
                // Corporation".
                if (needle.Length > 0 && (a.Name + " " + a.Publisher).IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0) continue;
                var it = new ListViewItem(a.Name);
                // Uninstall reads the InstalledApp back through list.SelectedTag.
                it.Tag = a;
                // Without this the Note sub-item's own ForeColor would be replaced by the row
                // style.
                it.UseItemStyleForSubItems = false;
                ListHelp.Add(it, a.Publisher, null);
                // A size of zero or less is shown as "-". The raw byte count is passed along with
                // the text.
                ListHelp.Add(it, a.SizeBytes > 0 ? Ui.Size(a.SizeBytes) : "-", a.SizeBytes);
                // DateTime.MinValue stands for an unknown install date and is shown as "-".
                ListHelp.Add(it, a.Installed == DateTime.MinValue ? "-" : a.Installed.ToString("d MMM yyyy"), a.Installed);
                ListHelp.Add(it, a.Hint ?? "", null).ForeColor = Theme.Warn;
                list.Items.Add(it);
            }
            // For built-in apps the list is sorted by column 4, the Note column.
            if (rbStore.Checked) list.SortBy(4);
            list.Sort();
            list.EndUpdate();
            // The count is the whole source, not the rows left after the search filter.
            status.Text = src.Count + (rbStore.Checked ? " removable built-in apps. Removed apps can be reinstalled from the Microsoft Store."
                                                       : " programs installed. Click a column title to sort - e.g. by Size to find the biggest ones. Double-click to uninstall.");
        }

        private void Uninstall()
        {
            // Null when nothing is selected.
            var a = list.SelectedTag as InstalledApp;
            if (a == null) { Ui.Info("Select a program first."); return; }

            if (a.IsStoreApp)
            {
                if (!Ui.Confirm("Remove \"" + a.Name + "\" from Windows?\n\nYou can reinstall it later from the Microsoft Store.")) return;
                status.Text = "Removing " + a.Name + "...";
                // Order of the status text: LoadList first sets "Loading...", the returned message
                // then replaces it, and ShowList replaces it again when the reload finishes.
                Ui.Bg(delegate { return AppManager.RemoveStoreApp(a); },
                    delegate(string msg) { store = null; LoadList(); status.Text = msg; });
                return;
            }

            if (!Ui.Confirm("Uninstall \"" + a.Name + "\"?\n\nThe program's own uninstaller will open - follow its steps.")) return;
            try
            {
                // Runs on the UI thread and does not wait for the uninstaller, so the cache is
                // left as it is and the user must press Refresh.
                AppManager.Uninstall(a);
                status.Text = "The uninstaller for " + a.Name + " was started. Press Refresh when it's finished.";
            }
            catch (Exception ex)
            {
                Ui.Info("Could not start the uninstaller: " + ex.Message);
            }
        }
    }
}
