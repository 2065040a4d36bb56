/*
 * Starts the launcher. "--profile=<settings file>" is handed to MainWindow whole (it cuts the ten
 * characters of the prefix itself), and "--preview" shows the window with placeholder texts and no
 * network or disk work.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace TalveNex
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainWindow(args.FirstOrDefault(a => a.StartsWith("--profile=")), args.Contains("--preview")));
        }
    }
}
