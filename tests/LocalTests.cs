/*
 * Exercises the client engine, path checks and profile switching against a temporary client
 * folder, with no feed server. xUnit creates a new instance for each test, so each test gets its
 * own root folder, and Dispose deletes it afterwards. Tests write the files and journal that an
 * interrupted patch would leave behind, then check what Engine makes of them. The last tests start
 * real processes: /bin/sleep copied under the name Wow, and the Wow.exe from the test output
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Xunit;

namespace TalveNex.Tests
{
    public class LocalTests : IDisposable
    {
        readonly string root = Feeds.Temp();

        public void Dispose() { Directory.Delete(root, true); }

        static PatchFile Listed(string path, bool personal = false)
        {
            // A hash of 64 'a' characters passes the format check, so only the path or flag under
            // test decides the outcome.
            return new PatchFile { Path = path, Sha256 = new string('a', 64), Size = 1, Personal = personal };
        }

        static void Rejected(params PatchFile[] files)
        {
            // Wraps the files in a manifest with version "1" and expects ValidateManifest to throw
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => Engine.ValidateManifest(new PatchManifest { Version = "1", Files = files.ToList() }));
        }

        [Fact]
        public void ValidateManifestRejectsWhatLaterCodeWouldTripOn()
        {
            // The baseline passes: an ordinary file and Config.wtf marked personal.
            Engine.ValidateManifest(new PatchManifest { Version = "1", Files = { Listed("Wow.exe"), Listed("WTF/Config.wtf", true) } });
            Rejected(Listed("../Wow.exe"));
            var badHash = Listed("Wow.exe");
            badHash.Sha256 = "not a hash";
            Rejected(badHash);
            // Config.wtf is refused unless it is marked personal.
            Rejected(Listed("WTF/Config.wtf"));
            Rejected(Listed("d3d9.dll"));
            // Two paths that differ only in letter case count as a duplicate.
            Rejected(Listed("Data/common.MPQ"), Listed("data/COMMON.mpq"));
        }

        [Fact]
        public void RecoverRollsBackAnUncommittedJournalAndFinishesACommittedOne()
        {
            using (var engine = new Engine(root))
            {
                // Simulates an interrupted patch: Wow.exe was replaced and its old copy backed up
                // under the journal id, while patch.MPQ was newly created, so Existed is left
                // false.
                Feeds.Write(root, "Wow.exe", "new");
                Feeds.Write(root, ".sappers/backup/j1/Wow.exe", "old");
                Feeds.Write(root, "Data/patch.MPQ", "new");
                Disk.Write(Path.Combine(root, ".sappers/journal.json"), new Journal { Id = "j1", Entries = {
                    new JournalEntry { Path = "Wow.exe", Existed = true }, new JournalEntry { Path = "Data/patch.MPQ" } } });
                // Without Committed, Recover restores the backed-up file, deletes the created one
                // and removes the journal.
                engine.Recover();
                Assert.Equal("old", File.ReadAllText(Path.Combine(root, "Wow.exe")));
                Assert.False(File.Exists(Path.Combine(root, "Data/patch.MPQ")));
                Assert.False(File.Exists(Path.Combine(root, ".sappers/journal.json")));

                Feeds.Write(root, "Wow.exe", "new");
                Feeds.Write(root, ".sappers/backup/j2/Wow.exe", "old");
                Disk.Write(Path.Combine(root, ".sappers/journal.json"), new Journal { Id = "j2", Committed = true, Entries = {
                    new JournalEntry { Path = "Wow.exe", Existed = true } } });
                // With Committed set, Recover keeps the new file and only removes the backup
                // folder and the journal.
                engine.Recover();
                Assert.Equal("new", File.ReadAllText(Path.Combine(root, "Wow.exe")));
                Assert.False(Directory.Exists(Path.Combine(root, ".sappers/backup/j2")));
                Assert.False(File.Exists(Path.Combine(root, ".sappers/journal.json")));
            }
        }

        [Fact]
        public void ASecondEngineOnTheSameFolderIsRefusedUntilTheFirstIsDisposed()
        {
            // The first engine holds the folder, so a second one throws IOException; once it is
            // disposed, a new engine can open the folder.
            using (new Engine(root)) Assert.Throws<IOException>(() => new Engine(root));
            new Engine(root).Dispose();
        }

        [Fact]
        public void ConfigureRealmAddsThePortOnlyWhenItIsNotTheDefault()
        {
            using (var engine = new Engine(root))
            {
                string realmlist = Path.Combine(root, "Data/deDE/realmlist.wtf");
                // Locale picks the Data/deDE folder; 3725 is written as host:port, while 3724, the
                // default, is left off.
                engine.ConfigureRealm(new Settings { RealmHost = "127.0.0.1", RealmPort = 3725, Locale = "deDE" });
                Assert.Equal("set realmlist 127.0.0.1:3725", File.ReadAllText(realmlist).Trim());
                engine.ConfigureRealm(new Settings { RealmHost = "127.0.0.1", RealmPort = 3724, Locale = "deDE" });
                Assert.Equal("set realmlist 127.0.0.1", File.ReadAllText(realmlist).Trim());
            }
        }

        [Fact]
        public void EnsureStoppedRefusesWhileAProcessNamedWowRuns()
        {
            // First checks that no Wow process runs, so the later failure must come from the
            // process started here.
            Engine.EnsureStopped();
            string wow = Path.Combine(root, "Wow");
            // Copying /bin/sleep under the name Wow gives a process with that name that lives for
            // 30 seconds; it is killed in the finally block.
            File.Copy("/bin/sleep", wow);
            using (var game = Process.Start(wow, "30"))
            {
                try { Assert.Throws<IOException>(() => Engine.EnsureStopped()); }
                finally { game.Kill(); game.WaitForExit(); }
            }
        }

        [Fact]
        public void SwitchKeepsEachProfilesFolderAndUrl()
        {
            var standard = new Settings { ClientPath = "/games/Client", BaseUrl = "http://127.0.0.1:1/standard/" };
            var hd = ClientProfiles.Switch(standard, "HD");
            // Switch returns new settings: the HD folder is the standard folder plus "-HD", and
            // the original object keeps its own path.
            Assert.Equal("/games/Client-HD", hd.ClientPath);
            Assert.Equal(ClientProfiles.HdUrl, hd.BaseUrl);
            Assert.Equal("/games/Client", standard.ClientPath);
            var back = ClientProfiles.Switch(hd, "Standard");
            Assert.Equal("/games/Client", back.ClientPath);
            Assert.Equal("http://127.0.0.1:1/standard/", back.BaseUrl);
            // Switching back restores the standard folder and URL and remembers the HD folder.
            Assert.Equal("/games/Client-HD", back.HdClientPath);
            standard.HdClientPath = "/games/Client/";
            // An HD path that differs from the standard one only by a trailing slash is refused as
            // the same folder.
            Assert.Throws<IOException>(() => ClientProfiles.Switch(standard, "HD"));
        }

        /// <summary>
        /// Saves a d3d9.dll into the client whose version info names the given product.
        /// </summary>
        void D3d9(string product)
        {
            // Builds an empty assembly whose only content that matters is its version resource
            // naming product, and saves it into root as d3d9.dll.
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("d3d9"), AssemblyBuilderAccess.Save, root);
            assembly.DefineDynamicModule("d3d9", "d3d9.dll");
            assembly.DefineVersionInfoResource(product, "5.9.2", "", "", "");
            File.Delete(Path.Combine(root, "d3d9.dll"));
            assembly.Save("d3d9.dll");
        }

        [Fact]
        public void AnApprovedReShadePassesTheGraphicsCheckUntilItIsReplaced()
        {
            D3d9("Some other wrapper");
            // A d3d9.dll naming another product can be neither approved nor passed by the graphics
            // check.
            Assert.Throws<IOException>(() => Paths.ApproveReShade(root));
            Assert.Throws<IOException>(() => Paths.CheckGraphics(root));
            D3d9("ReShade");
            Paths.ApproveReShade(root);
            Paths.CheckGraphics(root);
            // A newly written d3d9.dll, even one naming ReShade again, is not covered by the
            // earlier approval.
            D3d9("ReShade");
            Assert.Throws<IOException>(() => Paths.CheckGraphics(root));
        }

        [Fact]
        public void LaunchWritesTheRealmlistAndStartsTheClient()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Wow.exe"), Path.Combine(root, "Wow.exe"));
            using (var engine = new Engine(root)) engine.Launch(new Settings { RealmHost = "127.0.0.1" });
            string record = Path.Combine(root, "Logs/WowStandIn.txt"), text = "";
            // Polls for up to 30 seconds at 100 ms steps until the record mentions the realmlist;
            // IOException is ignored while the file is missing or being written.
            for (int i = 0; i < 300 && !text.Contains("Realmlist"); i++)
            {
                Thread.Sleep(100);
                try { text = File.ReadAllText(record); } catch (IOException) { }
            }
            Assert.Contains("in " + root, text);
            // With only RealmHost set, the realmlist goes to the enUS folder and carries port
            // 3725, so the default settings do not use the default port 3724.
            Assert.Contains("Realmlist Data/enUS/realmlist.wtf: set realmlist 127.0.0.1:3725", text);
            Assert.Contains("SET gxWindow \"1\"", File.ReadAllText(Path.Combine(root, "WTF/Config.wtf")));
        }
    }
}
