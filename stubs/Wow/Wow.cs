/*
 * Stand-in for the 3.3.5a game client (Wow.exe, file version 3.3.5.12340). It renders nothing and
 * connects nowhere: it appends to Logs/WowStandIn.txt under the folder it was started in where and
 * how it was started, and each Data/<locale>/realmlist.wtf it finds, then exits.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TalveNex.Stubs
{
    static class Wow
    {
        static void Main(string[] args)
        {
            string folder = Environment.CurrentDirectory;
            var record = new List<string> { "Started " + DateTime.UtcNow.ToString("u") + " in " + folder, "Arguments: " + string.Join(" ", args) };
            string data = Path.Combine(folder, "Data");
            if (Directory.Exists(data))
                foreach (string realmlist in Directory.GetFiles(data, "realmlist.wtf", SearchOption.AllDirectories))
                    record.Add("Realmlist " + realmlist.Substring(folder.Length + 1) + ": " + File.ReadAllText(realmlist).Trim());
            Directory.CreateDirectory(Path.Combine(folder, "Logs"));
            File.AppendAllLines(Path.Combine(folder, "Logs", "WowStandIn.txt"), record);
        }
    }
}
