using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace BelvoVex
{
    // What SyncDlc found in the DLC folder once it was done.
    public class DlcResult
    {
        public bool MainFolderPresent;
        public bool DlcReady;
        public List<string> Packs;
        /// <summary>
        /// Null when the DLC is ready; else what is still missing.
        /// </summary>
        public string Note;
    }

    // Unpacks the packages into the game folder and checks what is there.
    public static class Engine
    {
        public static string InstallRootFor(string folder)
        {
            return Path.Combine(Path.GetFullPath(folder), Config.GameFolder);
        }

        // The folder that holds iw4x.exe: the folder itself or one of its subfolders, the usual
        // game folder name first. Null when there is none or the folder can't be read.
        public static string FindGameRoot(string folder)
        {
            try
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return null;
                if (File.Exists(Path.Combine(folder, Config.LauncherExe))) return Path.GetFullPath(folder);
                foreach (string place in new[] { Path.Combine(folder, Config.GameFolder) }.Concat(Directory.GetDirectories(folder)))
                    if (File.Exists(Path.Combine(place, Config.LauncherExe))) return Path.GetFullPath(place);
            }
            catch { }
            return null;
        }

        public static void InstallBase(string zip, string root, IProgress<Status> progress, Action<string> log,
            CancellationToken ct, string[] skipAlways)
        {
            Downloader.ValidateArchive(zip, "Zeal IW4X package", Config.ManualPageUrl);
            int kept;
            // A file with the entry's length and time is the same file, and is updated in place.
            // The folders in skipAlways hold the user's own files and are never written.
            int written = Unpack(zip, root, "IW4X", 0.44, 0.82, progress, ct, (entry, file) =>
                skipAlways.Contains(entry.FullName.Split('/')[0], StringComparer.OrdinalIgnoreCase) ||
                (file.Exists && file.Length == entry.Length && file.LastWriteTime == entry.LastWrite), out kept);
            log("IW4X unpacked: " + written + " files written, " + kept + " kept.");
        }

        public static DlcResult SyncDlc(string zip, string root, IProgress<Status> progress, Action<string> log,
            CancellationToken ct)
        {
            Downloader.ValidateArchive(zip, "DLC maps package", Config.ManualPageUrl);
            string dir = Path.Combine(new[] { root }.Concat(Config.DlcSubdir).ToArray());
            int kept;
            // Existing DLC is kept: only a missing file or one of another length is written.
            int written = Unpack(zip, dir, "DLC maps", 0.82, 1.0, progress, ct,
                (entry, file) => file.Exists && file.Length == entry.Length, out kept);
            log("DLC maps: " + written + " files written, " + kept + " kept.");

            List<string> bad = Config.DlcManifest.Split(' ').Select(item => item.Split('|'))
                .Where(item => CheckFile(Path.Combine(dir, item[0]), long.Parse(item[1])) != null)
                .Select(item => item[0]).ToList();
            DlcResult result = new DlcResult();
            result.MainFolderPresent = Directory.Exists(dir) && Directory.EnumerateFiles(dir).Any();
            result.DlcReady = bad.Count == 0;
            result.Packs = !Directory.Exists(dir) ? new List<string>() : Directory.GetDirectories(dir)
                .Where(pack => Directory.EnumerateFiles(pack, "*", SearchOption.AllDirectories).Any())
                .Select(Path.GetFileName).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
            if (bad.Count > 0)
                result.Note = bad.Count + " map files are missing or the wrong size (" +
                    string.Join(", ", bad.Take(3).ToArray()) + (bad.Count > 3 ? ", ..." : string.Empty) + ").";
            return result;
        }

        // Writes each file of the zip under dir unless keep says the copy there stays, and
        // reports the bytes done between from and to on the bar. Returns how many were written.
        private static int Unpack(string zip, string dir, string label, double from, double to,
            IProgress<Status> progress, CancellationToken ct, Func<ArcEntry, FileInfo, bool> keep, out int kept)
        {
            int written = 0;
            kept = 0;
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                List<ArcEntry> entries = archive.Entries.Where(e => e.Name.Length > 0)
                    .Select(e => (ArcEntry)new ZipArcEntry(e)).ToList();
                long total = entries.Sum(e => e.Length), done = 0;
                foreach (ArcEntry entry in entries)
                {
                    ct.ThrowIfCancellationRequested();
                    FileInfo file = new FileInfo(Path.Combine(dir, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (keep(entry, file)) kept++;
                    else
                    {
                        Directory.CreateDirectory(file.DirectoryName);
                        using (Stream input = entry.Open())
                        using (FileStream output = file.Create())
                            input.CopyTo(output);
                        if (entry.LastWrite.HasValue) File.SetLastWriteTime(file.FullName, entry.LastWrite.Value);
                        written++;
                    }
                    done += entry.Length;
                    progress.Report(new Status("Unpacking " + label + " - " + Fmt.Size(done) + " of " + Fmt.Size(total),
                        from + (to - from) * (total == 0 ? 1 : (double)done / total)));
                }
            }
            return written;
        }

        // Null when the file is sound, else a short reason. expectedSize -1 skips the length check.
        public static string CheckFile(string path, long expectedSize)
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists) return "missing";
            if (info.Length == 0) return "empty";
            if (expectedSize >= 0 && info.Length != expectedSize) return info.Length + " bytes, expected " + expectedSize;
            string ext = info.Extension.ToLowerInvariant();
            if (ext != ".exe" && ext != ".dll") return null;
            // A Windows program starts with "MZ", and the offset stored at 0x3C points at "PE\0\0".
            using (BinaryReader reader = new BinaryReader(info.OpenRead()))
            {
                if (info.Length >= 0x40 && reader.ReadUInt16() == 0x5A4D)
                {
                    reader.BaseStream.Position = 0x3C;
                    long header = reader.ReadUInt32();
                    if (header + 4 <= info.Length)
                    {
                        reader.BaseStream.Position = header;
                        if (reader.ReadUInt32() == 0x00004550) return null;
                    }
                }
            }
            return "no Windows program header";
        }
    }
}
