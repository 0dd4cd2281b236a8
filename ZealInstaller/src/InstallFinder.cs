using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace BelvoVex
{
    // Looks for IW4X installs in the usual places, so the user doesn't have to browse.
    public static class InstallFinder
    {
        public static List<string> Find(CancellationToken ct)
        {
            List<string> places = new List<string>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // A drive root, and its Games folder: the installer's own default download folder.
                try
                {
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                    places.Add(drive.RootDirectory.FullName);
                    places.Add(Path.Combine(drive.RootDirectory.FullName, "Games"));
                }
                catch { }
            }
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            places.Add(profile);
            places.Add(Path.Combine(profile, "Games"));
            places.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            places.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            places.Add(MainForm.DownloadsFolder());

            List<string> found = new List<string>();
            foreach (string place in places)
            {
                ct.ThrowIfCancellationRequested();
                // FindGameRoot gives null for a folder that can't be read, so it is skipped.
                string root = Engine.FindGameRoot(place);
                if (root != null && !found.Contains(root, StringComparer.OrdinalIgnoreCase)) found.Add(root);
            }
            return found;
        }
    }

    public static class FolderPicker
    {
        // The chosen folder, or null when the user cancels.
        public static string Pick(IWin32Window owner, string title, string start)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog
            {
                Description = title, SelectedPath = start, ShowNewFolderButton = true
            })
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.SelectedPath : null;
        }
    }
}
