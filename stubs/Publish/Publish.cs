/*
 * Stand-in for the release host's publishing tool. It turns a folder of files into a signed feed
 * that Network reads: objects/<lowercase sha256> for every file, manifest.json (a PatchManifest,
 * with Personal set where Paths.Personal says so) and manifest.sig, the Base64 RSA PKCS#1 SHA-256
 * signature of manifest.json's exact bytes. The key pair is made in the key folder when missing,
 * and public.xml there is the file that Settings > Load key accepts.
 *
 *   Publish --source=DIR --feed=DIR --key=DIR --version=V --sequence=N [--notes=TEXT]
 *           [--delete=PATH]... [--launcher=INSTALLER --launcher-version=V]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace TalveNex.Stubs
{
    public static class Publisher
    {
        /// <summary>
        /// Returns the public key XML, making private.xml and public.xml in the key folder first
        /// when they are missing.
        /// </summary>
        public static string PublicKeyXml(string keyFolder)
        {
            string privatePath = Path.Combine(keyFolder, "private.xml"), publicPath = Path.Combine(keyFolder, "public.xml");
            if (!File.Exists(privatePath))
                using (var rsa = new RSACryptoServiceProvider(2048))
                {
                    rsa.PersistKeyInCsp = false;
                    Directory.CreateDirectory(keyFolder);
                    File.WriteAllText(privatePath, rsa.ToXmlString(true));
                    File.WriteAllText(publicPath, rsa.ToXmlString(false));
                }
            return File.ReadAllText(publicPath);
        }

        public static PatchManifest Publish(string source, string feed, string keyFolder, string version, long sequence, string notes,
            IEnumerable<string> delete, string launcher = null, string launcherVersion = null)
        {
            source = Path.GetFullPath(source);
            var manifest = new PatchManifest { Version = version, Sequence = sequence, Notes = notes ?? "", Delete = delete.ToList() };
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                string relative = Paths.Validate(file.Substring(source.Length + 1).Replace('\\', '/'));
                manifest.Files.Add(new PatchFile { Path = relative, Sha256 = Store(file, feed), Size = new FileInfo(file).Length, Personal = Paths.Personal(relative) });
            }
            if (launcher != null)
                manifest.Launcher = new LauncherRelease { Version = launcherVersion, Sha256 = Store(launcher, feed), Size = new FileInfo(launcher).Length };
            Engine.ValidateManifest(manifest);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(Disk.Json.Serialize(manifest));
            PublicKeyXml(keyFolder);
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(File.ReadAllText(Path.Combine(keyFolder, "private.xml")));
                Disk.Atomic(Path.Combine(feed, "manifest.sig"), System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(rsa.SignData(bytes, CryptoConfig.MapNameToOID("SHA256")))));
            }
            Disk.Atomic(Path.Combine(feed, "manifest.json"), bytes);
            return manifest;
        }

        /// <summary>
        /// Copies a file to objects/ under its lowercase SHA-256 and returns that hash.
        /// </summary>
        static string Store(string file, string feed)
        {
            string hash = Disk.Hash(file), target = Path.Combine(feed, "objects", hash);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (!File.Exists(target)) File.Copy(file, target);
            return hash;
        }

        static int Main(string[] args)
        {
            Func<string, string> option = name => args.Where(a => a.StartsWith("--" + name + "=")).Select(a => a.Substring(name.Length + 3)).LastOrDefault();
            if (option("source") == null || option("feed") == null || option("key") == null || option("version") == null || option("sequence") == null)
            {
                Console.Error.WriteLine("Publish --source=DIR --feed=DIR --key=DIR --version=V --sequence=N [--notes=TEXT] [--delete=PATH]... [--launcher=FILE --launcher-version=V]");
                return 2;
            }
            var manifest = Publish(option("source"), option("feed"), option("key"), option("version"), long.Parse(option("sequence")), option("notes"),
                args.Where(a => a.StartsWith("--delete=")).Select(a => a.Substring(9)), option("launcher"), option("launcher-version"));
            Console.WriteLine("Published " + manifest.Version + " (sequence " + manifest.Sequence + ", " + manifest.Files.Count + " files) to " + Path.GetFullPath(option("feed")));
            return 0;
        }
    }
}
