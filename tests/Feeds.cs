/*
 * Test helper: feeds that the stub publisher builds in a temporary folder, served by nginx from
 * stubs/nginx.conf on 127.0.0.1 as stubs/start serves them, and temporary client folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TalveNex.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalveNex.Tests
{
    public sealed class Feeds : IDisposable
    {
        /// <summary>
        /// Walks up from the test binary folder until it finds the folder holding TalveNex.sln;
        /// each step trims a trailing slash first, because Path.GetDirectoryName("/x/bin/") returns
        /// "/x/bin" itself, while "/x/bin" gives "/x".
        /// </summary>
        public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// Each instance gets three fresh folders: Folder holds the published feeds nginx serves,
        /// Keys holds the signing key files Publisher reads and writes, and Prefix holds the
        /// filled-in nginx.conf and its logs.
        /// </summary>
        public readonly string Folder = Temp(), Keys = Temp(), Prefix = Temp();
        readonly int port = FreePort();
        readonly Process nginx;

        public Feeds()
        {
            // Fills the config template's placeholders; the auth and world ports get free ports of
            // their own.
            File.WriteAllText(Path.Combine(Prefix, "nginx.conf"), File.ReadAllText(Path.Combine(Repo, "stubs", "nginx.conf"))
                .Replace("@PREFIX@", Prefix).Replace("@FEEDS@", Folder).Replace("@FEED_PORT@", port.ToString())
                .Replace("@AUTH_PORT@", FreePort().ToString()).Replace("@WORLD_PORT@", FreePort().ToString()));
            // nginx must be on PATH; -p, -e and -c keep its prefix, error log and config inside
            // Prefix.
            nginx = Process.Start(new ProcessStartInfo("nginx", "-p " + Prefix + " -e " + Prefix + "/error.log -c " + Prefix + "/nginx.conf") { UseShellExecute = false });
            // Polls up to 100 times at 100 ms, about ten seconds, and returns as soon as a TCP
            // connection to the feed port succeeds.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; } catch (SocketException) { Thread.Sleep(100); }
            }
            throw new IOException("nginx did not start: " + File.ReadAllText(Path.Combine(Prefix, "error.log")));
        }

        /// <summary>
        /// Reads nginx's access log in Prefix, so tests can check which requests reached the feed
        /// server.
        /// </summary>
        public string AccessLog { get { return File.ReadAllText(Path.Combine(Prefix, "access.log")); } }

        /// <summary>
        /// Settings as stubs/start writes them: feeds on this machine, signed with the test key.
        /// </summary>
        public Settings Settings(string client, string feed = "client")
        {
            // Client files come from the subfolder named by feed under Folder, addons from
            // /addons/, and the public key from the same Keys folder that Publish signs with.
            return new Settings { ClientPath = client, BaseUrl = "http://127.0.0.1:" + port + "/" + feed + "/", AddonsBaseUrl = "http://127.0.0.1:" + port + "/addons/",
                AllowLocalDevelopment = true, PublicKeyXml = Publisher.PublicKeyXml(Keys), RealmHost = "127.0.0.1", WorldHost = "127.0.0.1" };
        }

        public PatchManifest Publish(string feed, string source, long sequence, params string[] delete)
        {
            // For sequence 3 the release is named "r3" with title "Release 3", written to
            // Folder/feed and so served under /feed/.
            return Publisher.Publish(source, Path.Combine(Folder, feed), Keys, "r" + sequence, sequence, "Release " + sequence, delete);
        }

        public static string Temp()
        {
            // The "N" format gives 32 hex digits without hyphens, so parallel runs never share a
            // folder.
            string path = Path.Combine(Path.GetTempPath(), "talvenex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string Write(string root, string relative, string text)
        {
            string path = Path.Combine(root, relative);
            // Creates missing parent folders, so relative may be a nested path such as
            // "WTF/Config.wtf".
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        static int FreePort()
        {
            // Port 0 lets the OS pick an unused loopback port; the listener is stopped before
            // returning so nginx can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int free = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return free;
        }

        static string FindRepo(string folder)
        {
            return File.Exists(Path.Combine(folder, "TalveNex.sln")) ? folder : FindRepo(Path.GetDirectoryName(folder.TrimEnd('/')));
        }

        public void Dispose()
        {
            // The stop signal uses the same prefix and config so nginx finds its own pid file;
            // both processes are awaited before the folders are deleted.
            using (var stop = Process.Start(new ProcessStartInfo("nginx", "-s stop -p " + Prefix + " -c " + Prefix + "/nginx.conf") { UseShellExecute = false })) stop.WaitForExit();
            nginx.WaitForExit();
            foreach (string folder in new[] { Folder, Keys, Prefix }) Directory.Delete(folder, true);
        }
    }
}
