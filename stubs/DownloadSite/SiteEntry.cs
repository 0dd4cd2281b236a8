// Starts the stand-in for downloads.example with its stand-in packages, then the installer window
// through the installer's own entry point; the site stops when the window closes.
using System;
using System.IO;

namespace BelvoVex
{
    internal static class SiteEntry
    {
        [STAThread]
        private static void Main()
        {
            string folder = Path.Combine(Path.GetTempPath(), "belvovex-site-" + Guid.NewGuid().ToString("N"));
            using (PackageSite site = new PackageSite(folder))
            {
                StandInPackages.Make(site);
                Console.WriteLine("Stand-in package site at " + site.Url + " serving " + folder);
                typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
            }
            Directory.Delete(folder, true);
        }
    }
}
