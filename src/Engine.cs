/*
 * Applies a signed patch manifest to one folder: the client root, or Interface/AddOns for the
 * add-on feed. An Engine holds its folder's .sappers/lock until it is disposed, so two runs never
 * touch the same folder at once. Update finds the changed files, downloads them into
 * .sappers/staging (kept on cancel, so the next run resumes), and then, no longer cancellable,
 * swaps them in under a journal: old files move to .sappers/backup/<journal id>/ first, so Recover
 * can put them back after a crash or finish the clean-up of a committed run. It also writes the
 * realmlist, applies the display mode and starts the client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace TalveNex
{
    public class Engine : IDisposable
    {
        /// <summary>
        /// The full path of the folder this Engine manages.
        /// </summary>
        public string Root;
        /// <summary>
        /// Called with a status text and a percentage; may be null.
        /// </summary>
        public Action<string, int> Progress;
        readonly FileStream folderLock;

        /// <summary>
        /// Creates the folder and its .sappers metadata folder and holds .sappers/lock open with
        /// no sharing until Dispose; a second Engine on the same folder throws IOException.
        /// </summary>
        public Engine(string root)
        {
            Root = Path.GetFullPath(root);
            Directory.CreateDirectory(Meta(""));
            try { folderLock = new FileStream(Meta("/lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException e) { throw new IOException("Another launcher operation is using " + Root + ". Wait for it to finish.", e); }
        }

        public void Dispose() { folderLock.Dispose(); }

        /// <summary>
        /// Every metadata path goes through Paths.Under with internalPath, so ".sappers" itself
        /// and anything below it stay confined to Root.
        /// </summary>
        string Meta(string relative) { return Paths.Under(Root, ".sappers" + relative, true); }

        string Backup(Journal journal, string path) { return Meta("/backup/" + journal.Id + "/" + path); }

        public static void EnsureStopped()
        {
            var processes = Process.GetProcessesByName("Wow");
            bool running = processes.Length > 0;
            foreach (var process in processes) process.Dispose();
            if (running) throw new IOException("World of Warcraft is running. Close it first.");
        }

        /// <summary>
        /// Rejects a manifest that later code would trip on: another product or client build, a
        /// negative Sequence, an unsafe, repeated or unmarked personal path, a bad hash or size, a
        /// graphics file, or a malformed launcher release.
        /// </summary>
        public static void ValidateManifest(PatchManifest m)
        {
            if (m == null || m.Schema != 1 || m.Product != "TalveNex" || m.ClientBuild != "12340" || string.IsNullOrWhiteSpace(m.Version) || m.Sequence < 0 || m.Files == null || m.Delete == null)
                throw new InvalidDataException("The manifest is not a TalveNex release for client build 12340.");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in m.Files)
            {
                if (file == null) throw new InvalidDataException("The manifest lists an empty file entry.");
                Paths.Validate(file.Path);
                if (!Disk.IsHash(file.Sha256) || file.Size < 0) throw new InvalidDataException("Invalid hash or size for " + file.Path);
                if (!seen.Add(file.Path)) throw new InvalidDataException("The manifest lists a file twice: " + file.Path);
                if (Paths.Personal(file.Path) && !file.Personal) throw new InvalidDataException("Personal file not marked as personal: " + file.Path);
                if (Paths.Graphics(file.Path)) throw new InvalidDataException("Patches cannot install graphics files: " + file.Path);
            }
            foreach (var path in m.Delete) Paths.Validate(path);
            Version version;
            if (m.Launcher != null && (!Version.TryParse(m.Launcher.Version, out version) || !Disk.IsHash(m.Launcher.Sha256) || m.Launcher.Size <= 0))
                throw new InvalidDataException("Invalid launcher release in the manifest.");
        }

        public InstalledState State()
        {
            string path = Meta("/state.json");
            return File.Exists(path) ? Disk.Read<InstalledState>(path) : new InstalledState();
        }

        public void Log(string text)
        {
            string path = Meta("/logs/launcher-" + DateTime.UtcNow.ToString("yyyyMMdd") + ".log");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z' ") + text + Environment.NewLine);
        }

        void Report(string text, int percent) { if (Progress != null) Progress(text, percent); }

        /// <summary>
        /// Brings Root to the manifest. Only the download phase (up to 79 percent) can be
        /// cancelled; from 80 percent the journaled swap runs to the end. With personalApproved
        /// false a file marked Personal is refused. quick skips hashing files whose
        /// verified.json entry still matches their hash, size and timestamps.
        /// </summary>
        public void Update(PatchManifest manifest, string manifestHash, Network network, bool personalApproved, CancellationToken token, bool quick = false)
        {
            if (!personalApproved && manifest.Files.Any(f => f.Personal))
                throw new InvalidDataException("This update replaces personal files and was not approved.");
            EnsureStopped();
            Recover();
            var state = State();
            if (manifest.Sequence < state.Sequence || (manifest.Sequence == state.Sequence && manifestHash != state.ManifestHash))
                throw new InvalidDataException("Old or reused manifest sequence rejected.");
            string verifiedPath = Meta("/verified.json");
            var verified = File.Exists(verifiedPath) ? Disk.Read<Dictionary<string, VerifiedFile>>(verifiedPath) : new Dictionary<string, VerifiedFile>();
            verified = new Dictionary<string, VerifiedFile>(verified, StringComparer.OrdinalIgnoreCase);
            var changed = new List<PatchFile>();
            foreach (var file in manifest.Files)
            {
                token.ThrowIfCancellationRequested();
                var info = new FileInfo(Paths.Under(Root, file.Path));
                VerifiedFile known;
                bool skip = quick && info.Exists && verified.TryGetValue(file.Path, out known) && file.Sha256.Equals(known.Sha256, StringComparison.OrdinalIgnoreCase) &&
                    known.Size == file.Size && info.Length == file.Size && known.Modified == info.LastWriteTimeUtc.Ticks && known.Created == info.CreationTimeUtc.Ticks;
                if (!skip && !Disk.Matches(info.FullName, file)) changed.Add(file);
            }
            long total = changed.Sum(f => f.Size), done = 0;
            foreach (var file in changed)
            {
                long before = done;
                network.Download(file, Meta("/staging/" + file.Sha256.ToLowerInvariant()),
                    (d, s) => Report("Downloading " + file.Path, total == 0 ? 79 : (int)((before + d) * 79 / total)), token);
                done += file.Size;
            }
            Report("Installing files…", 80);
            var journal = new Journal { Id = Guid.NewGuid().ToString("N") };
            foreach (var file in changed) journal.Entries.Add(Entry(file.Path, false));
            foreach (var path in manifest.Delete) if (File.Exists(Paths.Under(Root, path))) journal.Entries.Add(Entry(path, true));
            Disk.Write(Meta("/journal.json"), journal);
            // A hash shared by several paths is staged once, so it is copied for all but its last use.
            var uses = changed.GroupBy(f => f.Sha256.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.Count());
            for (int i = 0; i < journal.Entries.Count; i++)
            {
                var entry = journal.Entries[i];
                string target = Paths.Under(Root, entry.Path);
                if (entry.Existed)
                {
                    string backup = Backup(journal, entry.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    File.Move(target, backup);
                }
                if (!entry.Delete)
                {
                    string hash = changed[i].Sha256.ToLowerInvariant(), staged = Meta("/staging/" + hash);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (--uses[hash] > 0) File.Copy(staged, target); else File.Move(staged, target);
                }
                Report("Installing " + entry.Path, 80 + (i + 1) * 19 / journal.Entries.Count);
            }
            journal.Committed = true;
            Disk.Write(Meta("/journal.json"), journal);
            Disk.Write(Meta("/state.json"), new InstalledState { Version = manifest.Version, ManifestHash = manifestHash, Sequence = manifest.Sequence });
            foreach (var path in manifest.Delete) verified.Remove(path);
            foreach (var file in manifest.Files)
            {
                var info = new FileInfo(Paths.Under(Root, file.Path));
                verified[file.Path] = new VerifiedFile { Sha256 = file.Sha256.ToLowerInvariant(), Size = info.Length, Modified = info.LastWriteTimeUtc.Ticks, Created = info.CreationTimeUtc.Ticks };
            }
            Disk.Write(verifiedPath, verified);
            Log("Updated to " + manifest.Version + " (sequence " + manifest.Sequence + "): " + changed.Count + " files replaced, " + (journal.Entries.Count - changed.Count) + " deleted.");
            Finish(journal, new HashSet<string>(manifest.Files.Where(f => f.Personal).Select(f => f.Path), StringComparer.OrdinalIgnoreCase));
            Report(manifest.Version + " is installed.", 100);
        }

        JournalEntry Entry(string path, bool delete)
        {
            string target = Paths.Under(Root, path);
            bool existed = File.Exists(target);
            return new JournalEntry { Path = path, Existed = existed, Delete = delete, OldHash = existed ? Disk.Hash(target) : null };
        }

        /// <summary>
        /// Finishes an interrupted Update: an uncommitted journal is rolled back (each backup put
        /// back, each file that did not exist before removed), a committed one only cleaned up.
        /// </summary>
        public void Recover()
        {
            string path = Meta("/journal.json");
            if (!File.Exists(path)) return;
            var journal = Disk.Read<Journal>(path);
            if (!journal.Committed)
            {
                foreach (var entry in Enumerable.Reverse(journal.Entries))
                {
                    string target = Paths.Under(Root, entry.Path), backup = Backup(journal, entry.Path);
                    if (entry.Existed && File.Exists(backup))
                    {
                        if (File.Exists(target)) File.Delete(target);
                        File.Move(backup, target);
                    }
                    else if (!entry.Existed && File.Exists(target)) File.Delete(target);
                }
                Log("Rolled back interrupted update " + journal.Id + ".");
                File.Delete(path);
                string folder = Meta("/backup/" + journal.Id);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                return;
            }
            Finish(journal, new HashSet<string>());
        }

        /// <summary>
        /// Removes the backups of a committed journal except those of personal files, then the
        /// journal and the staging folder.
        /// </summary>
        void Finish(Journal journal, HashSet<string> personal)
        {
            foreach (var entry in journal.Entries)
            {
                string backup = Backup(journal, entry.Path);
                if (!Paths.Personal(entry.Path) && !personal.Contains(entry.Path) && File.Exists(backup)) File.Delete(backup);
            }
            string folder = Meta("/backup/" + journal.Id);
            if (Directory.Exists(folder) && !Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any()) Directory.Delete(folder, true);
            File.Delete(Meta("/journal.json"));
            string staging = Meta("/staging");
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }

        /// <summary>
        /// Writes Data/&lt;Locale&gt;/realmlist.wtf; the port is added only when it is not the
        /// client's default 3724.
        /// </summary>
        public void ConfigureRealm(Settings s)
        {
            string line = "set realmlist " + s.RealmHost + (s.RealmPort != 3724 ? ":" + s.RealmPort : "") + "\r\n";
            Disk.Atomic(Paths.Under(Root, "Data/" + s.Locale + "/realmlist.wtf"), System.Text.Encoding.ASCII.GetBytes(line));
        }

        public void Launch(Settings s)
        {
            EnsureStopped();
            Paths.CheckGraphics(Root);
            ConfigureRealm(s);
            if (s.DisplayMode == "Safe windowed" || s.DisplayMode == "Windowed fullscreen")
            {
                string config = Paths.Under(Root, "WTF/Config.wtf");
                var lines = (File.Exists(config) ? File.ReadAllLines(config) : new string[0])
                    .Where(l => !l.StartsWith("SET gxWindow ", StringComparison.OrdinalIgnoreCase) && !l.StartsWith("SET gxMaximize ", StringComparison.OrdinalIgnoreCase)).ToList();
                lines.Add("SET gxWindow \"1\"");
                lines.Add("SET gxMaximize \"" + (s.DisplayMode == "Windowed fullscreen" ? "1" : "0") + "\"");
                Disk.Atomic(config, System.Text.Encoding.UTF8.GetBytes(string.Join("\r\n", lines) + "\r\n"));
            }
            using (Process.Start(new ProcessStartInfo(Paths.Under(Root, "Wow.exe")) { WorkingDirectory = Root, UseShellExecute = false })) { }
            Log("Started Wow.exe for realm " + s.RealmHost + ":" + s.RealmPort + " (" + s.DisplayMode + ").");
        }
    }
}
