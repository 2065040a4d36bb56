/*
 * Shows a checklist of add-ons from a catalog. The catalog is fetched through a separate network
 * client, checked against its manifest entry's size and SHA-256, and passed through
 * AddonRemoval.InstalledCatalog. Install expands the checked names with their dependencies, builds
 * a reduced manifest of only those add-ons' files, and updates the AddOns folder through an Engine
 * on a worker thread. Remove plans the checked add-ons plus their dependents, asks for
 * confirmation, and removes them off the UI thread. The Shown handler sets manifest, manifestHash
 * and network once, and both actions share them; busy and the cancellation source tie the install
 * handler to the Cancel button and to closing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalveNex {
    public class AddonsWindow : Form {
        private readonly Settings settings;
        private readonly CheckedListBox list = new CheckedListBox {
            Dock = DockStyle.Fill, CheckOnClick = true, HorizontalScrollbar = true
        };
        private readonly Label status = new Label {
            Dock = DockStyle.Top, Height = 60, Padding = new Padding(8),
            Text = "Loading signed add-on catalog…"
        };
        private readonly Button install = new Button {
            Text = "Install / update selected", Dock = DockStyle.Bottom,
            Height = 38, Enabled = false
        };
        private readonly Button remove = new Button {
            Text = "Remove selected installed add-ons", Dock = DockStyle.Bottom,
            Height = 38, Enabled = false
        };
        private readonly Button cancel = new Button {
            Text = "Cancel download", Dock = DockStyle.Bottom, Height = 30,
            Enabled = false
        };
        /// <summary>
        /// Null until the Shown handler loads the catalog; both finally blocks re-enable Install
        /// and Remove only when it is set.
        /// </summary>
        private PatchManifest manifest;
        private string manifestHash;
        private Network network;
        /// <summary>
        /// Created for each install run; the Cancel button signals it and the install finally block
        /// disposes it.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// True while an install or removal runs; FormClosing refuses to close while it is set.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Rebuilds the list from the current items and keeps checks by name. For example, if A and
        /// C were checked and the rebuilt list holds A, B and C, then A and C come back checked; a
        /// checked name absent from the rebuilt list is simply lost.
        /// </summary>
        void RefreshInstalled() {
            // Names are captured before Clear, because clearing the items also empties
            // CheckedItems.
            var previous = new System.Collections.Generic.HashSet<string>(
                list.CheckedItems.Cast<AddonEntry>().Select(x => x.Name));
            var installed = AddonRemoval.InstalledCatalog(settings.ClientPath,
                list.Items.Cast<AddonEntry>().ToArray());
            list.Items.Clear();
            foreach (var addon in installed)
                list.Items.Add(addon, previous.Contains(addon.Name));
        }

        public AddonsWindow(Settings value) {
            settings = value;
            Text = "Sappers Hideout WoW — Add-ons";
            ClientSize = new Size(760, 570);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10f);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Controls.Add(list);
            Controls.Add(status);
            Controls.Add(install);
            Controls.Add(remove);
            Controls.Add(cancel);
            Shown += async (sender, e) => {
                try {
                    // Round-trips the settings through JSON to get an independent copy, so
                    // pointing BaseUrl at the add-on server leaves the shared settings object
                    // unchanged.
                    var separateSettings = Disk.Json.Deserialize<Settings>(Disk.Json.Serialize(settings));
                    separateSettings.BaseUrl = settings.AddonsBaseUrl;
                    network = new Network(separateSettings);
                    // Manifest download, catalog fetch and parsing run off the UI thread; the list
                    // and labels are only touched after the await.
                    AddonEntry[] catalog = await Task.Run(() => {
                        manifest = network.Manifest(out manifestHash);
                        // Single throws if catalog.json is listed zero times or more than once,
                        // and the catch below reports that.
                        var catalogFile = manifest.Files.Single(f => f.Path == "catalog.json");
                        var data = network.Get("objects/" + catalogFile.Sha256, 2097152);
                        // Both the byte length and the hash must match the manifest entry before
                        // the bytes are decoded as UTF-8 JSON.
                        if (data.LongLength != catalogFile.Size
                            || Disk.Hash(data) != catalogFile.Sha256)
                            throw new InvalidDataException("Catalog hash mismatch");
                        var addons = Disk.Json.Deserialize<AddonEntry[]>(
                            System.Text.Encoding.UTF8.GetString(data));
                        // The result is discarded; resolving every name here only lets an
                        // exception from Resolve stop loading and show in the status label.
                        AddonSelection.Resolve(addons, addons.Select(a => a.Name));
                        return addons;
                    });
                    foreach (var addon in AddonRemoval.InstalledCatalog(settings.ClientPath, catalog))
                        list.Items.Add(addon);
                    status.Text = "Check add-ons, then choose Install or Remove. Removal includes installed dependents and keeps backups and saved settings.\r\nDeclared compatible with Wrath; individual add-ons still need in-game testing.";
                    install.Enabled = true;
                    remove.Enabled = true;
                } catch (Exception error) {
                    status.Text = "Catalog unavailable: " + error.Message;
                }
            };
            install.Click += async (sender, e) => {
                try {
                    // Refuses to install unless the client executable exists under the configured
                    // client path.
                    if (!File.Exists(Path.Combine(settings.ClientPath, "Wow.exe")))
                        throw new IOException("Install the client first.");
                    var available = list.Items.Cast<AddonEntry>().ToArray();
                    // Expands the checked names with dependencies; the loop below then checks
                    // every resolved name so the list shows what will be installed.
                    var chosen = AddonSelection.Resolve(available,
                        list.CheckedItems.Cast<AddonEntry>().Select(a => a.Name));
                    if (chosen.Count == 0)
                        return;
                    for (var i = 0; i < list.Items.Count; i++)
                        list.SetItemChecked(i,
                            chosen.Contains(((AddonEntry)list.Items[i]).Name));
                    // Keeps only files whose first path segment is a chosen name: with A chosen,
                    // A/A.toc and A/lib/x.lua stay, while catalog.json and other add-ons' files
                    // drop out.
                    var filtered = new PatchManifest {
                        Version = manifest.Version,
                        Sequence = manifest.Sequence,
                        Files = manifest.Files
                            .Where(f => chosen.Contains(f.Path.Split('/')[0])).ToList()
                    };
                    // Every chosen add-on must ship Name/Name.toc, compared case-insensitively,
                    // before anything on disk is touched.
                    foreach (var name in chosen) {
                        if (!filtered.Files.Any(f => f.Path
                                .Equals(name + "/" + name + ".toc",
                                    StringComparison.OrdinalIgnoreCase)))
                            throw new InvalidDataException("Missing add-on TOC: " + name);
                    }
                    // Controls are locked before the first await so that a second install or a
                    // removal cannot start; only Cancel stays usable.
                    busy = true;
                    remove.Enabled = false;
                    install.Enabled = false;
                    list.Enabled = false;
                    cancel.Enabled = true;
                    cancellation = new CancellationTokenSource();
                    status.Text = "Installing " + chosen.Count + " add-ons and dependencies…";
                    await Task.Run(() => {
                        // The outer Engine over the client root stays open for the whole AddOns
                        // update and is disposed after the inner one.
                        Engine.EnsureStopped();
                        using (new Engine(settings.ClientPath)) {
                            using (var engine = new Engine(Paths.Under(
                                settings.ClientPath, "Interface/AddOns"))) {
                                // Passes the filtered manifest, the full manifest's hash and the
                                // token, so Cancel can stop the download.
                                engine.Update(filtered, manifestHash, network, false,
                                    cancellation.Token);
                            }
                        }
                    });
                    // Reloads the list from disk so it shows the result while keeping the current
                    // checks.
                    RefreshInstalled();
                    status.Text = "Installed " + chosen.Count +
                        " add-ons. Use AddOns at character selection to enable or disable them.";
                } catch (OperationCanceledException) {
                    status.Text = "Download cancelled; existing files preserved.";
                } catch (Exception error) {
                    status.Text = "Add-on update failed: " + error.Message;
                } finally {
                    busy = false;
                    // Also runs on the early return when nothing was chosen; the buttons return
                    // only if a catalog loaded.
                    install.Enabled = manifest != null;
                    remove.Enabled = manifest != null;
                    list.Enabled = true;
                    cancel.Enabled = false;
                    if (cancellation != null) cancellation.Dispose();
                }
            };
            remove.Click += async (sender, e) => {
                try {
                    // Runs before the refresh so that the plan is built from what is installed at
                    // this moment.
                    Engine.EnsureStopped();
                    RefreshInstalled();
                    // Returns the checked names plus installed dependents, and the confirmation
                    // lists that whole set sorted.
                    var chosen = AddonRemoval.Plan(list.Items.Cast<AddonEntry>(),
                        list.CheckedItems.Cast<AddonEntry>().Select(a => a.Name));
                    if (chosen.Count == 0) {
                        status.Text = "Check an installed add-on to remove.";
                        return;
                    }
                    if (MessageBox.Show(this, "Remove these add-ons and any installed add-ons that require them?\r\n\r\n" + string.Join("\r\n", chosen.OrderBy(x => x)) + "\r\n\r\nFolders will be backed up. Character settings in WTF are kept.",
                            "Remove add-ons", MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question) != DialogResult.Yes) return;
                    busy = true;
                    install.Enabled = false;
                    remove.Enabled = false;
                    list.Enabled = false;
                    // The returned value is reported as the backup location in the status text.
                    var backup = await Task.Run(() => AddonRemoval.Remove(
                        settings.ClientPath, chosen));
                    RefreshInstalled();
                    for (var i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, false);
                    status.Text = "Removed " + chosen.Count +
                        " add-ons. Saved settings kept. Backup: " + backup;
                } catch (Exception error) {
                    status.Text = "Removal failed: " + error.Message;
                } finally {
                    busy = false;
                    install.Enabled = manifest != null;
                    remove.Enabled = manifest != null;
                    list.Enabled = true;
                }
            };
            // Only signals the token; button state and disposal are handled in the install
            // handler's finally block.
            cancel.Click += (sender, e) => {
                if (cancellation != null) cancellation.Cancel();
            };
            // A removal has no cancel path, so closing stays blocked until it finishes.
            FormClosing += (sender, e) => {
                if (busy) {
                    e.Cancel = true;
                    status.Text = "Cancel or finish the download before closing.";
                }
            };
        }
    }
}
