/*
 * Holds the launcher's settings and patch data shapes, plus the disk, path and network helpers an
 * update run uses. Settings carry two client profiles whose folders must stay apart, and Switch
 * returns a copy whose active folder and base URL point at the chosen profile. Network checks the
 * base URL, fetches and signature-checks the manifest, then downloads each file by its hash and
 * resumes partial files. Callers confine each target path with Paths.Under. Disk writes metadata
 * atomically and hashes with SHA-256. Paths rejects unsafe relative names, reparse points and
 * unapproved graphics files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace TalveNex
{
    /// <summary>
    /// ClientPath and BaseUrl describe the active profile; the Standard and Hd fields keep each
    /// profile's own values so Switch can swap between them.
    /// </summary>
    public class Settings
    {
        public bool AllowLocalDevelopment;
        public string ClientPath = "";
        public string BaseUrl = "";
        public string AddonsBaseUrl = "https://updates.example/wow/addons/stable/";
        public string DisplayMode = "Safe windowed";
        public string RealmHost = "192.168.4.33";
        public int RealmPort = 3725;
        public string WorldHost = "192.168.4.33";
        public int WorldPort = 8086;
        public string Locale = "enUS";
        public string PublicKeyXml = "";
        public bool AutoUpdate = true;
        public bool AutoUpdateLauncher = true;
        /// <summary>
        /// Only "Standard" or "HD" are accepted; Initialize and Switch throw on anything else.
        /// </summary>
        public string ClientProfile = "Standard";
        public string StandardClientPath = "";
        public string HdClientPath = "";
        public string StandardBaseUrl = "";
    }

    public static class ClientProfiles
    {
        public const string HdUrl = "https://updates.example/wow/client/hd/";
        /// <summary>
        /// Rejects two client folders that are the same folder or where one lies inside the other,
        /// then rejects either if it or any ancestor is a reparse point.
        /// </summary>
        public static void ValidateFolders(string a, string b)
        {
            // Trimming the trailing separator makes "C:\Games\Client\" and "C:\Games\Client"
            // compare equal and keeps the nesting test below exact.
            a = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar); b = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar);
            // The appended backslash stops sibling prefixes from counting as nested:
            // "C:\Games\Client-HD" does not start with "C:\Games\Client\", so that pair passes,
            // while "C:\Games\Client\HD" is rejected.
            if (a.Equals(b, StringComparison.OrdinalIgnoreCase) || a.StartsWith(b + "\\", StringComparison.OrdinalIgnoreCase) || b.StartsWith(a + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Standard and HD clients need separate, non-nested folders."); Paths.NoLinks(a); Paths.NoLinks(b);
        }
        /// <summary>
        /// Fills blank profile fields from the active ones and then enforces separate folders, so
        /// callers can rely on both paths being set.
        /// </summary>
        public static void Initialize(Settings s)
        {
            if (s.ClientProfile != "Standard" && s.ClientProfile != "HD") throw new IOException("Unknown client profile.");
            if (string.IsNullOrWhiteSpace(s.StandardClientPath)) s.StandardClientPath = s.ClientPath;
            // With StandardClientPath "C:\Games\Client", the default HD folder becomes the sibling
            // "C:\Games\Client-HD".
            if (string.IsNullOrWhiteSpace(s.HdClientPath)) s.HdClientPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(s.StandardClientPath)), "Client-HD");
            if (string.IsNullOrWhiteSpace(s.StandardBaseUrl)) s.StandardBaseUrl = s.BaseUrl;
            ValidateFolders(s.StandardClientPath, s.HdClientPath);
        }
        /// <summary>
        /// Returns new settings for the requested profile and never changes the settings passed in.
        /// </summary>
        public static Settings Switch(Settings original, string profile)
        {
            // A JSON round trip gives a deep copy, so the edits below do not touch the caller's
            // object.
            var s = Disk.Json.Deserialize<Settings>(Disk.Json.Serialize(original));
            Initialize(s);
            // The active path, and for Standard the active URL, are saved back into the current
            // profile's slot first so they survive the switch.
            if (s.ClientProfile == "Standard") { s.StandardClientPath = s.ClientPath; s.StandardBaseUrl = s.BaseUrl; } else s.HdClientPath = s.ClientPath;
            ValidateFolders(s.StandardClientPath, s.HdClientPath);
            if (profile != "Standard" && profile != "HD") throw new IOException("Unknown client profile.");
            // HD always uses the fixed HdUrl, while Standard restores its saved base URL.
            s.ClientProfile = profile; s.ClientPath = profile == "HD" ? s.HdClientPath : s.StandardClientPath; s.BaseUrl = profile == "HD" ? HdUrl : s.StandardBaseUrl;
            return s;
        }
    }

    public class PatchFile
    {
        public string Path;
        public string Sha256;
        public long Size;
        public bool Personal;
    }

    public class LauncherRelease
    {
        public string Version;
        public string Sha256;
        public long Size;
    }

    public class PatchManifest
    {
        public int Schema = 1;
        public string Product = "TalveNex";
        public string Version;
        public string ClientBuild = "12340";
        public long Sequence;
        public string Notes = "";
        public LauncherRelease Launcher;
        public List<PatchFile> Files = new List<PatchFile>();
        public List<string> Delete = new List<string>();
    }

    public class InstalledState
    {
        public string Version = "Not installed / not verified";
        public string ManifestHash = "";
        public long Sequence;
    }

    public class VerifiedFile
    {
        public string Sha256;
        public long Size;
        public long Modified;
        public long Created;
    }

    public class JournalEntry
    {
        public string Path;
        public bool Existed;
        public bool Delete;
        public string OldHash;
    }

    public class Journal
    {
        public string Id;
        public bool Committed;
        public List<JournalEntry> Entries = new List<JournalEntry>();
    }

    public static class Disk
    {
        /// <summary>
        /// These caps limit how large and how deeply nested a JSON document this serializer will
        /// accept.
        /// </summary>
        public static JavaScriptSerializer Json =
            new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 64 };

        public static T Read<T>(string path) { return Json.Deserialize<T>(File.ReadAllText(path)); }

        public static void Write(string path, object value)
        {
            Atomic(path, System.Text.Encoding.UTF8.GetBytes(Json.Serialize(value)));
        }

        /// <summary>
        /// Writes all bytes to a uniquely named temporary file beside the target and then swaps it
        /// in. A reader sees either the old file or the complete new one, never a partial write.
        /// </summary>
        public static void Atomic(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The GUID suffix together with FileMode.CreateNew means two writers never share one
            // temporary file.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the data through to disk before the rename, so the
                    // swapped-in file is never left empty or short.
                    fs.Flush(true);
                }
                // File.Replace needs an existing target and File.Move needs a missing one, hence
                // the branch. The finally block deletes the temporary file only when neither step
                // consumed it.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }

        /// <summary>
        /// Returns lowercase hex SHA-256; ApproveReShade stores this form and CheckGraphics
        /// compares against it case-sensitively.
        /// </summary>
        public static string Hash(string path)
        {
            using (var sha = SHA256.Create())
                using (var fs = File.OpenRead(path)) return Hex(sha.ComputeHash(fs));
        }

        public static string Hash(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes));
        }

        static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// The cheap existence and length checks come first, so a file of the wrong size is never
        /// hashed.
        /// </summary>
        public static bool Matches(string path, PatchFile file)
        {
            return File.Exists(path) && new FileInfo(path).Length == file.Size &&
                   Hash(path).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts exactly 64 hex characters of either case, which is the length of a SHA-256
        /// digest in hex.
        /// </summary>
        public static bool IsHash(string text)
        {
            return text != null &&
                   System.Text.RegularExpressions.Regex.IsMatch(text, "^[a-fA-F0-9]{64}$");
        }
    }

    public static class Paths
    {
        /// <summary>
        /// Accepts only forward-slash relative paths and returns the value unchanged. internalPath
        /// allows writes under the launcher's own ".sappers" folder.
        /// </summary>
        public static string Validate(string value, bool internalPath = false)
        {
            // Backslashes, a leading slash and colons are refused, which rules out absolute paths,
            // drive letters and alternate data streams.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 210 || value.Contains("\\") ||
                value.StartsWith("/") || value.Contains(":"))
                throw new InvalidDataException("Unsafe file path: " + value);
            var parts = value.Split('/');
            foreach (string p in parts)
            {
                // Empty segments (as in "a//b" or a trailing slash), dot segments and names ending
                // in a dot or space are refused. Windows would silently trim those trailing
                // characters.
                if (p.Length == 0 || p == "." || p == ".." || p.EndsWith(".") || p.EndsWith(" ") ||
                    p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    p.Any(c => c < 32))
                    throw new InvalidDataException("Unsafe file path: " + value);
                // The reserved-name test looks at the text before the first dot, so "con.txt" and
                // "COM1.log" are refused but "console.txt" passes.
                var bare = p.Split('.')[0];
                if (System.Text.RegularExpressions.Regex.IsMatch(bare,
                    "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase)) throw new InvalidDataException("Reserved file name: " + value);
            }
            // Only the first segment is checked, so ".sappers/x" is refused for patches while
            // "Data/.sappers" is allowed.
            if (!internalPath && parts[0].Equals(".sappers", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Patch cannot write launcher metadata.");
            return value;
        }

        /// <summary>
        /// Resolves a validated relative path under root and returns the full path. It throws if
        /// the result is too long, leaves root, or passes through a reparse point.
        /// </summary>
        public static string Under(string root, string relative, bool internalPath = false)
        {
            Validate(relative, internalPath);
            // Trimming trailing separators lets the containment test below add exactly one
            // separator whatever form root was given in.
            root = Path.GetFullPath(root).TrimEnd('\\', '/');
            string p = Path.GetFullPath(
                Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The length is measured on the full resolved path, so a long client folder can push
            // an otherwise valid relative path over 245 characters.
            if (p.Length > 245) throw new InvalidDataException("File path is too long. Choose a shorter client folder: " + relative);
            // Requiring root plus a separator refuses root itself and sibling folders such as
            // "C:\Client2" when root is "C:\Client".
            if (!p.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Path escapes client.");
            // The check covers every ancestor up to the drive root, so a link anywhere above the
            // client folder also fails.
            NoLinks(p);
            return p;
        }

        /// <summary>
        /// Walks from the path up to its drive root and throws at the first existing entry marked
        /// as a reparse point. Entries that do not exist yet are skipped.
        /// </summary>
        public static void NoLinks(string path)
        {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                if ((Directory.Exists(current) || File.Exists(current)) &&
                    (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Symbolic links/junctions are not supported: " + current);
                // GetDirectoryName returns null at the drive root, which ends the loop.
                current = Path.GetDirectoryName(current);
            }
        }

        /// <summary>
        /// Expects a forward-slash relative path. The realmlist test needs a leading folder, so
        /// "WTF/realmlist.wtf" matches but a root-level "realmlist.wtf" does not.
        /// </summary>
        public static bool Personal(string path)
        {
            string p = path.ToLowerInvariant();
            return p.StartsWith("wtf/") || p.StartsWith("screenshots/") ||
                   p.StartsWith("interface/") || p.StartsWith("cache/") || p.StartsWith("logs/") ||
                   p.StartsWith("errors/") || p.EndsWith("/realmlist.wtf");
        }
        /// <summary>
        /// Flags paths by keyword, by known proxy DLL names, or by the addon32/addon64 extensions.
        /// The folder-prefix tests match only when a relative path with folders is passed in.
        /// </summary>
        public static bool Graphics(string path)
        {
            string p = path.ToLowerInvariant();
            string name = Path.GetFileName(p);
            return p.Contains("reshade") || p.Contains("dlss") || p.Contains("optiscaler") || p.Contains("dxvk") ||
                   p.StartsWith("host64/") || p.StartsWith("layer/") || p.StartsWith("disabled_graphics_mods/") ||
                   new[] { "d3d9.dll", "dxgi.dll", "d3d11.dll", "d3d12.dll", "opengl32.dll", "version.dll", "winmm.dll", "winhttp.dll", "dinput8.dll", "dbghelp.dll" }.Contains(name) ||
                   name.EndsWith(".addon32") || name.EndsWith(".addon64");
        }
        /// <summary>
        /// Records the SHA-256 of the client's current d3d9.dll as approved, after checking that
        /// its version info names the expected wrapper.
        /// </summary>
        public static void ApproveReShade(string root)
        {
            Engine.EnsureStopped();
            // Under confines the lookup to the client root, and the approval requires the DLL to
            // exist before anything is recorded.
            string p = Under(root, "d3d9.dll"); if (!File.Exists(p)) throw new IOException("Install official ReShade for this client's Wow.exe using DirectX 9 first.");
            var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(p); if ((v.ProductName ?? "").IndexOf("ReShade", StringComparison.OrdinalIgnoreCase) < 0) throw new IOException("This d3d9.dll does not identify itself as ReShade. Existing graphics wrappers are not supported by this approval.");
            // The approval file holds only the hex hash, written atomically; CheckGraphics later
            // trims and compares it.
            Disk.Atomic(Under(root, ".sappers/reshade-approved.sha256", true), System.Text.Encoding.UTF8.GetBytes(Disk.Hash(p)));
        }
        /// <summary>
        /// Throws before Play when a graphics setup was left pending or when the client root holds
        /// flagged DLL or addon files. Only the top level of the root is scanned.
        /// </summary>
        public static void CheckGraphics(string root)
        {
            if (File.Exists(Under(root, ".sappers/graphics-pending.json", true))) throw new IOException("Graphics setup was interrupted. Close WoW and use Graphics > Install / Apply to recover before Play.");
            string ap = Under(root, ".sappers/reshade-approved.sha256", true);
            string hash = File.Exists(ap) ? File.ReadAllText(ap).Trim() : "";
            // Every flagged file counts as unapproved except d3d9.dll, and d3d9.dll counts only
            // when the stored approval is a well-formed hash equal to the file's current hash.
            // Replacing the DLL after approval therefore blocks Play again.
            string[] unapproved = Directory.GetFiles(root).Where(p => Graphics(Path.GetFileName(p)) && (p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".addon32", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".addon64", StringComparison.OrdinalIgnoreCase))).Where(p => !Path.GetFileName(p).Equals("d3d9.dll", StringComparison.OrdinalIgnoreCase) || !Disk.IsHash(hash) || Disk.Hash(Under(root, "d3d9.dll")) != hash).Select(Path.GetFileName).ToArray();
            if (unapproved.Length > 0) throw new IOException("Unapproved graphics files: " + string.Join(", ", unapproved) + ". For official ReShade use Graphics > Enable installed ReShade; remove other wrappers before Play.");
        }

        /// <summary>
        /// Matching is case-insensitive, so "wow.EXE" counts as a managed root file.
        /// </summary>
        static readonly HashSet<string> ManagedRootFiles = new HashSet<string>(
            new[] { "Wow.exe", "Battle.net.dll", "DivxDecoder.dll", "ijl15.dll", "msvcr80.dll", "Scan.dll", "unicows.dll", "WowError.exe" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lazily yields the managed root files and every .mpq under Data as forward-slash paths
        /// relative to root.
        /// </summary>
        public static IEnumerable<string> BaseFiles(string root)
        {
            foreach (string f in Directory.GetFiles(root))
                if (ManagedRootFiles.Contains(Path.GetFileName(f)))
                {
                    NoLinks(f);
                    yield return Path.GetFileName(f);
                }
            // Example: with root "C:\Games\Client\", the trimmed root is 15 characters, so
            // "C:\Games\Client\Data\common.MPQ" yields "Data/common.MPQ".
            string data = Path.Combine(root, "Data");
            if (Directory.Exists(data))
                foreach (string f in Walk(data))
                    if (f.EndsWith(".mpq", StringComparison.OrdinalIgnoreCase))
                        yield return f.Substring(root.TrimEnd('\\', '/').Length + 1).Replace('\\', '/');
        }

        /// <summary>
        /// Depth-first and lazy; each folder and file is checked for links as it is reached, so
        /// enumeration throws at the first link.
        /// </summary>
        static IEnumerable<string> Walk(string directory)
        {
            NoLinks(directory);
            foreach (string f in Directory.GetFiles(directory))
            {
                NoLinks(f);
                yield return f;
            }
            foreach (string d in Directory.GetDirectories(directory))
                foreach (string f in Walk(d)) yield return f;
        }
    }

    /// <summary>
    /// Holds the validated base URI that every request is resolved against.
    /// </summary>
    public class Network
    {
        readonly Settings settings;
        readonly Uri baseUri;

        public Network(Settings s)
        {
            settings = s;
            Uri u;
            if (!Uri.TryCreate(s.BaseUrl.TrimEnd('/') + "/", UriKind.Absolute, out u) ||
                !String.IsNullOrEmpty(u.UserInfo) || !String.IsNullOrEmpty(u.Query) ||
                !String.IsNullOrEmpty(u.Fragment))
                throw new InvalidDataException("Enter a valid HTTPS patch base URL in Settings.");
            // HTTPS always passes. Plain HTTP passes only when local development is enabled and
            // the host is loopback, and every other scheme fails.
            if (u.Scheme != "https" && (!s.AllowLocalDevelopment || !u.IsLoopback ||
                                        u.Scheme != "http"))
                throw new InvalidDataException(
                    "Patch server must use HTTPS (HTTP allowed only for explicit loopback development).");
            baseUri = u;
            // ServicePointManager is process-wide, so this also forces TLS 1.2 on every other
            // connection in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Builds a GET relative to baseUri; timeouts are in milliseconds.
        /// </summary>
        HttpWebRequest Request(string path)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(baseUri, path));
            // With redirects off, a 3xx reaches the callers as a non-OK status and is treated as a
            // failure.
            request.AllowAutoRedirect = false;
            request.ServicePoint.ConnectionLimit = 4;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 20000;
            request.UserAgent = "TalveNex/1.0.0";
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return request;
        }

        /// <summary>
        /// Reads a whole response into memory, capped at max bytes, with up to three attempts.
        /// </summary>
        public byte[] Get(string path, int max)
        {
            Exception last = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    var request = Request(path);
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                            throw new IOException("Unexpected HTTP response: " + response.StatusCode);
                        using (var stream = response.GetResponseStream())
                        using (var ms = new MemoryStream())
                        {
                            var buffer = new byte[64 * 1024]; int n;
                            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // The cap is checked before each write. InvalidDataException is
                                // not an IOException, so an oversized response escapes at once
                                // without a retry.
                                if (ms.Length + n > max)
                                    throw new InvalidDataException("Server response is too large.");
                                ms.Write(buffer, 0, n);
                            }
                            return ms.ToArray();
                        }
                    }
                }
                catch (WebException ex) { last = ex; }
                catch (IOException ex) { last = ex; }
                // The back-off grows to 300, 600 and 900 ms, and the wait also runs after the last
                // failure before the final throw.
                System.Threading.Thread.Sleep(300 * (attempt + 1));
            }
            throw new IOException("Patch server request failed after 3 attempts.", last);
        }

        /// <summary>
        /// Returns the parsed manifest and, through hash, the SHA-256 of its exact downloaded
        /// bytes.
        /// </summary>
        public PatchManifest Manifest(out string hash)
        {
            byte[] data = Get("manifest.json", 16 * 1024 * 1024);
            if (String.IsNullOrWhiteSpace(settings.PublicKeyXml))
            {
                if (!settings.AllowLocalDevelopment || !baseUri.IsLoopback)
                    throw new InvalidDataException("Load the publisher's RSA public key in Settings before updating.");
            }
            else
            {
                // The signature file is fetched only when a key is configured, and it is capped at
                // 16 KB.
                string sigText = System.Text.Encoding.UTF8.GetString(Get("manifest.sig", 16 * 1024)).Trim();
                byte[] sig = System.Convert.FromBase64String(sigText);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(settings.PublicKeyXml);
                    // The signature is checked over the raw bytes before any parsing, so an
                    // unsigned or altered manifest is never deserialized.
                    if (!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), sig))
                        throw new CryptographicException("Manifest signature is invalid. No client files were changed.");
                }
            }
            // The hash and signature cover the raw bytes. Only the parser sees the text with a
            // leading byte-order mark stripped.
            hash = Disk.Hash(data);
            var manifest = Disk.Json.Deserialize<PatchManifest>(
                System.Text.Encoding.UTF8.GetString(data).TrimStart('\uFEFF'));
            Engine.ValidateManifest(manifest);
            return manifest;
        }

        /// <summary>
        /// Brings destination to the exact size and hash of the file, downloading by hash and
        /// resuming a shorter partial file. It calls progress with bytes done and the total.
        /// </summary>
        public void Download(PatchFile file, string destination, Action<long, long> progress,
            System.Threading.CancellationToken cancel)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // An already matching file costs one hash and no request, and still reports full
            // progress.
            if (Disk.Matches(destination, file))
            {
                progress(file.Size, file.Size);
                return;
            }
            Exception last = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                cancel.ThrowIfCancellationRequested();
                long existing = File.Exists(destination) ? new FileInfo(destination).Length : 0;
                // A file at or above the expected size that did not match cannot be resumed, so it
                // is removed and fetched from zero.
                if (existing >= file.Size && File.Exists(destination))
                { File.Delete(destination); existing = 0; }
                try
                {
                    // Objects are addressed by their lowercase hash, so identical content shares
                    // one URL whatever its client path.
                    var request = Request("objects/" + file.Sha256.ToLowerInvariant());
                    // Only a nonzero offset sends a Range header; a resume from 1000 bytes asks
                    // for byte 1000 onward.
                    if (existing > 0) request.AddRange(existing);
                    // Cancelling aborts the request, which unblocks a pending read. The resulting
                    // WebException then reaches the catch, where ThrowIfCancellationRequested
                    // turns it into a cancellation.
                    using (cancel.Register(request.Abort)) using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        if (response.StatusCode == HttpStatusCode.PartialContent)
                        {
                            // The header must match exactly. With 1000 bytes present and a
                            // 5000-byte file, the server must answer "bytes 1000-4999/5000".
                            string range = "bytes " + existing + "-" + (file.Size - 1) + "/" + file.Size;
                            if (response.Headers["Content-Range"] != range)
                                throw new InvalidDataException("Invalid resume range.");
                        }
                        else if (response.StatusCode == HttpStatusCode.OK)
                            existing = 0; // server ignored Range; replace from zero
                        else throw new IOException("Unexpected download response: " + response.StatusCode);
                        // existing decides the mode: Append continues the partial file, and Create
                        // truncates it when the server sent the whole body.
                        using (var source = response.GetResponseStream())
                        using (var target = new FileStream(destination,
                            existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write,
                            FileShare.None))
                        {
                            var buffer = new byte[128 * 1024]; int n;
                            long done = existing;
                            while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                cancel.ThrowIfCancellationRequested();
                                done += n;
                                // The running total is checked before each write, so the file on
                                // disk never grows past the manifest size.
                                if (done > file.Size) throw new InvalidDataException("Download exceeded manifest size.");
                                target.Write(buffer, 0, n);
                                progress(done, file.Size);
                            }
                            target.Flush(true);
                        }
                    }
                    // A short file is kept and the IOException leads to another attempt, which
                    // resumes from the new length.
                    if (new FileInfo(destination).Length < file.Size) throw new IOException("Download interrupted; partial file retained for resume: " + file.Path);
                    // A full-size file with the wrong hash is deleted so the next attempt starts
                    // from zero.
                    if (!Disk.Matches(destination, file))
                    {
                        File.Delete(destination);
                        throw new InvalidDataException("SHA-256 or size mismatch for " + file.Path);
                    }
                    return;
                }
                catch (Exception ex) when (ex is WebException || ex is IOException ||
                                           ex is InvalidDataException)
                {
                    // Cancellation takes priority over a retry. InvalidDataException covers range,
                    // size and hash failures, and its partial data is discarded.
                    cancel.ThrowIfCancellationRequested(); last = ex;
                    if (ex is InvalidDataException && File.Exists(destination)) File.Delete(destination);
                    // Waiting on the token's handle lets cancellation cut the back-off short. The
                    // next loop iteration then throws.
                    cancel.WaitHandle.WaitOne(300 * (attempt + 1));
                }
            }
            throw new IOException("Download failed after 3 attempts: " + file.Path, last);
        }
    }
}
