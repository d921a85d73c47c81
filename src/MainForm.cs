/*
 * The main window: lists the offered packages, installs the needed ones and sets the replay
 * viewer. A failure shows its message in the status line and the window stays usable.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Dow4ModManager
{
    internal class MainForm : Form
    {
        readonly Mods mods;
        readonly ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
        readonly Button install = new Button { Text = "Install", AutoSize = true };
        readonly ComboBox viewer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ProgressBar bar = new ProgressBar { Width = 200 };
        readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 40 };
        Manifest manifest;
        List<Package> needed = new List<Package>();

        public MainForm(Mods mods)
        {
            this.mods = mods;
            Text = "Dow4 Mod Manager - " + mods.Game;
            Width = 560;
            Height = 320;
            foreach (var c in new[] { "Package", "Installed", "Offered", "Needed" }) list.Columns.Add(c, 130);
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            bottom.Controls.AddRange(new Control[] { install, new Label { Text = "Viewer:", AutoSize = true }, viewer, bar });
            Controls.AddRange(new Control[] { list, bottom, status });
            Shown += async (s, e) => await Run(FetchList);
            install.Click += async (s, e) => await Run(InstallNeeded);
            viewer.SelectionChangeCommitted += (s, e) =>
            {
                try { mods.Viewer = (Viewer)viewer.SelectedItem; }
                catch (Exception ex) { status.Text = ex.Message; }
                ShowState();
            };
            ShowState();
        }

        async Task FetchList()
        {
            status.Text = "Fetching the update list...";
            manifest = await Updater.Fetch();
            status.Text = "";
            // the new executable starts itself on the same game folder
            if (Updater.ManagerNewer(manifest) && await Updater.SelfUpdate(manifest.Manager, mods.Game, Progress))
                Close();
        }

        async Task InstallNeeded()
        {
            await Updater.Install(mods, needed, Progress);
            status.Text = Updater.BalanceNote ?? "Installed.";
        }

        // Buttons stay off while work runs; whatever happened, the window shows the state after it.
        async Task Run(Func<Task> job)
        {
            install.Enabled = viewer.Enabled = false;
            try { await job(); }
            catch (Exception ex) { status.Text = ex.Message; }
            if (IsDisposed) return;           // closed for a self-update
            viewer.Enabled = true;
            ShowState();
        }

        void Progress(string text, int percent)
        {
            status.Text = text;
            bar.Value = percent;
        }

        void ShowState()
        {
            list.Items.Clear();
            needed = manifest == null ? new List<Package>() : Updater.Needed(mods, manifest);
            var have = Updater.Installed(mods);
            foreach (var p in manifest?.Packages ?? needed)
                list.Items.Add(new ListViewItem(new[] { p.Name, have.TryGetValue(p.Id, out var v) ? v : "-",
                                                        p.Version, needed.Contains(p) ? "yes" : "" }));
            install.Enabled = needed.Count > 0;
            viewer.Items.Clear();
            // a viewer is offered only when its DLL (Dow4Replays, Dow4Observer) is there
            foreach (Viewer v in Enum.GetValues(typeof(Viewer)))
                if (v == Viewer.Off || mods.Available("Dow4" + v)) viewer.Items.Add(v);
            viewer.SelectedItem = mods.Viewer;
        }
    }
}
