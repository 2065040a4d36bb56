using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TalveNex.Stubs;
using Xunit;

namespace TalveNex.Tests
{
    public class FeedTests : IDisposable
    {
        readonly Feeds feeds = new Feeds();
        readonly string client = Feeds.Temp(), source = Feeds.Temp();
        static readonly string Wow = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Wow.exe");
        static readonly string Sample = Path.Combine(Feeds.Repo, "stubs", "sample", "addons");

        /// <summary>
        /// xUnit builds a new instance for each test and calls Dispose after it, so every test
        /// starts with empty client and source folders.
        /// </summary>
        public void Dispose()
        {
            feeds.Dispose();
            Directory.Delete(client, true);
            Directory.Delete(source, true);
        }

        /// <summary>
        /// Fetches the signed manifest as MainWindow.LoadManifest does and applies it as Apply does.
        /// </summary>
        PatchManifest Update(bool personalApproved = true, bool quick = false, CancellationToken token = default(CancellationToken), Action<string, int> progress = null)
        {
            var network = new Network(feeds.Settings(client));
            string hash;
            var manifest = network.Manifest(out hash);
            // Disposing the Engine releases .sappers/lock, so a later Update call or a test's own
            // Engine on the same folder can open it again.
            using (var engine = new Engine(client))
            {
                engine.Progress = progress;
                engine.Update(manifest, hash, network, personalApproved, token, quick);
            }
            return manifest;
        }

        string Read(string relative) { return File.ReadAllText(Path.Combine(client, relative)); }

        [Fact]
        public void InstallIntoAnEmptyFolder()
        {
            File.Copy(Wow, Path.Combine(source, "Wow.exe"));
            Feeds.Write(source, "Data/common.MPQ", "mpq");
            feeds.Publish("client", source, 1);
            Update();
            Assert.Equal(File.ReadAllBytes(Wow), File.ReadAllBytes(Path.Combine(client, "Wow.exe")));
            Assert.Equal("mpq", Read("Data/common.MPQ"));
            using (var engine = new Engine(client))
            {
                var state = engine.State();
                Assert.Equal("r1", state.Version);
                Assert.Equal(1, state.Sequence);
                // State records the hash Network.Manifest returned, which here equals the hash of
                // the published manifest.json bytes.
                Assert.Equal(Disk.Hash(Path.Combine(feeds.Folder, "client", "manifest.json")), state.ManifestHash);
            }
        }

        [Fact]
        public void UpdateReplacesChangedFilesDeletesListedOnesAndGuardsPersonalFiles()
        {
            Feeds.Write(source, "Data/changed.MPQ", "old");
            string same = Feeds.Write(source, "Data/same.MPQ", "same");
            string gone = Feeds.Write(source, "Data/gone.MPQ", "gone");
            Feeds.Write(source, "WTF/Config.wtf", "SET a 1");
            feeds.Publish("client", source, 1);
            Update();
            // same.MPQ keeps its content but gets a known timestamp; if sequence 2 rewrote it, the
            // check at 532 would see a new timestamp.
            var stamp = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            same = Path.Combine(client, "Data/same.MPQ");
            File.SetLastWriteTimeUtc(same, stamp);
            Feeds.Write(source, "Data/changed.MPQ", "new");
            // gone.MPQ leaves the source and is named in the Delete list of sequence 2, so Update
            // must remove it from the client.
            File.Delete(gone);
            Feeds.Write(source, "WTF/Config.wtf", "SET a 2");
            feeds.Publish("client", source, 2, "Data/gone.MPQ");

            // Update refuses an unapproved manifest with any Personal file before any download, so
            // changed.MPQ still holds its old content.
            Assert.Throws<InvalidDataException>(() => Update(personalApproved: false));
            Assert.Equal("old", Read("Data/changed.MPQ"));
            Update();
            Assert.Equal("new", Read("Data/changed.MPQ"));
            Assert.False(File.Exists(Path.Combine(client, "Data/gone.MPQ")));
            Assert.Equal(stamp, File.GetLastWriteTimeUtc(same));
            Assert.Equal("SET a 2", Read("WTF/Config.wtf"));
            // Finish deletes the backups of changed.MPQ and gone.MPQ but keeps that of the
            // personal Config.wtf, so exactly one backup file remains.
            var backups = Directory.GetFiles(Path.Combine(client, ".sappers/backup"), "*", SearchOption.AllDirectories);
            Assert.Equal("SET a 1", File.ReadAllText(backups.Single()));

            // The same size and timestamps as verified.json records: quick mode skips the hash.
            File.WriteAllText(same, "SAME");
            File.SetLastWriteTimeUtc(same, stamp);
            // Rerunning sequence 2 is allowed because Update refuses only a lower sequence, or the
            // same sequence with a different manifest hash.
            Update(quick: true);
            Assert.Equal("SAME", Read("Data/same.MPQ"));
            // Without quick the file is hashed, differs from the manifest, and is downloaded and
            // swapped back to the published content.
            Update();
            Assert.Equal("same", Read("Data/same.MPQ"));
        }

        [Fact]
        public void AnOlderReusedOrWronglySignedManifestIsRefused()
        {
            Feeds.Write(source, "Data/common.MPQ", "one");
            feeds.Publish("client", source, 5);
            Update();
            // Sequence 4 is below the installed 5, so Update rejects it.
            feeds.Publish("client", source, 4);
            Assert.Throws<InvalidDataException>(() => Update());
            Feeds.Write(source, "Data/common.MPQ", "two");
            // Same sequence 5 but different content gives different manifest bytes and so a
            // different hash, which Update treats as a reused sequence.
            feeds.Publish("client", source, 5);
            Assert.Throws<InvalidDataException>(() => Update());
            // Both refusals happen before any download, so the installed file is untouched.
            Assert.Equal("one", Read("Data/common.MPQ"));

            var settings = feeds.Settings(client);
            // A freshly made key that did not sign the feed, so signature verification in
            // Network.Manifest fails.
            using (var other = new RSACryptoServiceProvider(1024) { PersistKeyInCsp = false }) settings.PublicKeyXml = other.ToXmlString(false);
            string hash;
            Assert.Throws<CryptographicException>(() => new Network(settings).Manifest(out hash));
        }

        [Fact]
        public void ACancelledDownloadKeepsItsStagedPartAndTheNextUpdateResumesIt()
        {
            // 4 MiB of seeded random bytes, large enough for the download to report progress
            // before it completes.
            var bytes = new byte[4 << 20];
            new Random(1).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(source, "big.MPQ"), bytes);
            var manifest = feeds.Publish("client", source, 1);
            var cancel = new CancellationTokenSource();
            // Cancels on the first download progress report; ThrowsAny also accepts a subclass
            // such as TaskCanceledException.
            Assert.ThrowsAny<OperationCanceledException>(() => Update(token: cancel.Token, progress: (text, percent) => { if (text.StartsWith("Downloading")) cancel.Cancel(); }));
            // The staged part is named by the file's hash under .sappers/staging and stays behind
            // after cancellation, holding some but not all bytes.
            long staged = new FileInfo(Path.Combine(client, ".sappers/staging", manifest.Files[0].Sha256)).Length;
            Assert.InRange(staged, 1, bytes.Length - 1);
            Assert.False(File.Exists(Path.Combine(client, "big.MPQ")));
            Update();
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(client, "big.MPQ")));
            // An HTTP 206 Partial Content entry in the feed's access log shows the second run
            // requested only the missing range.
            Assert.Contains("\" 206 ", feeds.AccessLog);
        }

        [Fact]
        public void SquadAutoUpdateBringsTheManagedAddOnsUpToDateAndRefusesPersonalFiles()
        {
            File.Copy(Wow, Path.Combine(client, "Wow.exe"));
            Feeds.Write(client, "Interface/AddOns/Carbonite/Carbonite.toc", "old");
            feeds.Publish("addons", Sample, 1);
            var settings = feeds.Settings(client);
            // The assertions below expect SappersSquad and LibSquad installed, the old
            // Carbonite.toc replaced by the sample's, and no BagTidy.
            SquadAutoUpdate.Apply(settings, CancellationToken.None);
            string addons = Path.Combine(client, "Interface/AddOns");
            Assert.True(File.Exists(Path.Combine(addons, "SappersSquad/SappersSquad.toc")));
            Assert.True(File.Exists(Path.Combine(addons, "LibSquad/LibSquad.toc")));
            Assert.Equal(File.ReadAllText(Path.Combine(Sample, "Carbonite/Carbonite.toc")), File.ReadAllText(Path.Combine(addons, "Carbonite/Carbonite.toc")));
            Assert.False(Directory.Exists(Path.Combine(addons, "BagTidy")));

            Feeds.Write(source, "catalog.json", "[{\"Name\":\"SappersSquad\",\"Title\":\"Sappers Squad\",\"Required\":[]}]");
            Feeds.Write(source, "SappersSquad/SappersSquad.toc", "## Title: Sappers Squad");
            // The test expects Apply to refuse this release, which carries a realmlist.wtf inside
            // an add-on folder, with InvalidDataException.
            Feeds.Write(source, "SappersSquad/realmlist.wtf", "set realmlist 127.0.0.1");
            feeds.Publish("addons", source, 2);
            Assert.Throws<InvalidDataException>(() => SquadAutoUpdate.Apply(settings, CancellationToken.None));
        }

        [Fact]
        public void AddOnsInstallWithTheirDependenciesAndRemoveWithTheirDependants()
        {
            File.Copy(Wow, Path.Combine(client, "Wow.exe"));
            feeds.Publish("addons", Sample, 1);
            // As AddonsWindow: the add-on feed, the checked names resolved, only their files applied.
            var network = new Network(feeds.Settings(client, "addons"));
            string hash;
            var manifest = network.Manifest(out hash);
            var catalogFile = manifest.Files.Single(f => f.Path == "catalog.json");
            var catalog = Disk.Json.Deserialize<AddonEntry[]>(System.Text.Encoding.UTF8.GetString(network.Get("objects/" + catalogFile.Sha256, 2097152)));
            var chosen = AddonSelection.Resolve(catalog, new[] { "SappersSquad" });
            // Keeps only files whose first path segment is a resolved add-on name, so catalog.json
            // and unchosen add-ons are left out.
            var filtered = new PatchManifest { Version = manifest.Version, Sequence = manifest.Sequence, Files = manifest.Files.Where(f => chosen.Contains(f.Path.Split('/')[0])).ToList() };
            // The client Engine and the Interface/AddOns Engine lock different folders, so both
            // can be held at once.
            using (new Engine(client))
            using (var engine = new Engine(Paths.Under(client, "Interface/AddOns")))
                engine.Update(filtered, hash, network, false, CancellationToken.None);
            string addons = Path.Combine(client, "Interface/AddOns");
            // Names starting with "." are skipped to leave out the .sappers folder the AddOns
            // Engine creates; LibSquad arrives as SappersSquad's dependency.
            Assert.Equal(new[] { "LibSquad", "SappersSquad" }, Directory.GetDirectories(addons).Select(Path.GetFileName).Where(n => !n.StartsWith(".")).OrderBy(n => n));

            // A user add-on absent from the catalog that depends on LibSquad, so removing LibSquad
            // must also plan its removal.
            Feeds.Write(addons, "MyBars/MyBars.toc", "## Title: MyBars\n## Dependencies: LibSquad\n");
            var installed = AddonRemoval.InstalledCatalog(client, catalog);
            var planned = AddonRemoval.Plan(installed, new[] { "LibSquad" });
            Assert.Equal(new[] { "LibSquad", "MyBars", "SappersSquad" }, planned.OrderBy(n => n));
            // Remove returns a recovery folder that receives each removed add-on instead of
            // deleting it.
            string recovery = AddonRemoval.Remove(client, planned);
            foreach (string name in planned)
            {
                Assert.False(Directory.Exists(Path.Combine(addons, name)));
                Assert.True(Directory.Exists(Path.Combine(recovery, name)));
            }
        }

        [Fact]
        public void TheLauncherInstallerDownloadsIntoItsHashNamedFile()
        {
            Feeds.Write(source, "Data/common.MPQ", "mpq");
            string installer = Feeds.Write(client, "setup.exe", "installer");
            // Published directly, not through Feeds.Publish, to attach a launcher installer to the
            // client feed.
            Publisher.Publish(source, Path.Combine(feeds.Folder, "client"), feeds.Keys, "r1", 1, "", new string[0], installer, "1.0.13");
            var network = new Network(feeds.Settings(client));
            string hash;
            var release = network.Manifest(out hash).Launcher;
            // Passing true lets the path go under .sappers, as Engine's own metadata paths do.
            string setup = Paths.Under(client, ".sappers/launcher/TalveNex-Setup-" + release.Sha256 + ".exe", true);
            network.Download(new PatchFile { Path = "launcher installer", Sha256 = release.Sha256, Size = release.Size }, setup, (done, size) => { }, CancellationToken.None);
            Assert.Equal("installer", File.ReadAllText(setup));
        }

        /// <summary>
        /// Reads a private instance field by name; a wrong name makes GetField return null and the
        /// call throw NullReferenceException.
        /// </summary>
        static object Field(object owner, string name) { return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner); }

        /// <summary>
        /// Runs MainWindow as a user does: its startup check, then Settings left open while the
        /// timer's automatic check comes due, then saved with another client folder.
        /// </summary>
        [Fact]
        public void TheSettingsDialogHoldsOffTheAutomaticUpdate()
        {
            File.Copy(Wow, Path.Combine(source, "Wow.exe"));
            Feeds.Write(source, "Data/common.MPQ", "one");
            feeds.Publish("client", source, 1);
            feeds.Publish("addons", Sample, 1);
            Update();
            string other = Feeds.Temp(), profile = Path.Combine(source, "profile.json");
            var settings = feeds.Settings(client);
            // AutoUpdate is saved into the profile MainWindow loads, so its timer's automatic
            // check is active.
            settings.AutoUpdate = true;
            Disk.Write(profile, settings);
            Exception failure = null;
            // WinForms needs an STA thread; IsBackground keeps a window that never closes from
            // holding the test process open.
            var thread = new Thread(() =>
            {
                var window = new MainWindow("--profile=" + profile);
                window.Shown += async (sender, e) =>
                {
                    try { await Drive(window, other); } catch (Exception ex) { failure = ex; }
                    window.Close();
                };
                Application.Run(window);
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // A two-minute limit so a stuck window fails the test instead of hanging it.
            Assert.True(thread.Join(TimeSpan.FromMinutes(2)));
            Assert.Null(failure);
            // Sequence 2 was published during the run, yet sequence 1 is still installed: the
            // automatic check did not update while Settings was open.
            using (var engine = new Engine(client)) Assert.Equal(1, engine.State().Sequence);
            Assert.Equal(other, Disk.Read<Settings>(profile).ClientPath);
            Directory.Delete(other, true);
        }

        async Task Drive(MainWindow window, string other)
        {
            while (!feeds.AccessLog.Contains("/addons/manifest.json") || (bool)Field(window, "busy")) await Task.Delay(100);
            Feeds.Write(source, "Data/common.MPQ", "two");
            feeds.Publish("client", source, 2);
            // MinValue makes the automatic check due at the next timer tick.
            window.GetType().GetField("lastAutomaticCheck", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(window, DateTime.MinValue);
            // Started before the click, so its awaits can find and drive the dialog even if
            // PerformClick does not return until the dialog closes.
            var inDialog = InDialog(window, other);
            ((Button)Field(window, "options")).PerformClick();
            await inDialog;
            while (!((Label)Field(window, "activity")).Text.StartsWith("Ready.") || (bool)Field(window, "busy")) await Task.Delay(100);
        }

        async Task InDialog(MainWindow window, string other)
        {
            SettingsWindow dialog;
            while ((dialog = Application.OpenForms.OfType<SettingsWindow>().FirstOrDefault()) == null) await Task.Delay(100);
            ((TextBox)Field(dialog, "client")).Text = other;
            // Invokes the timer's protected OnTick directly so the tick happens now, while the
            // dialog is open.
            typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Field(window, "timer"), new object[] { EventArgs.Empty });
            await Task.Delay(3000);
            while (Field(window, "cancellation") != null) await Task.Delay(100);
            dialog.Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
        }
    }
}
