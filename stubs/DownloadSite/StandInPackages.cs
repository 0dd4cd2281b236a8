// Part of the stand-in for downloads.example: makes stand-in packages in the site's folder and
// points the installer's package entries at them. These are readonly fields, set by reflection,
// since the real packages can't be had here.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace BelvoVex
{
    public static class StandInPackages
    {
        // The stand-in program, copied beside this one by the build.
        public static readonly string StandInExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stand-in.exe");

        public static void Make(PackageSite site)
        {
            // The base package: the game client and a few files in each of its folders.
            string baseZip = Path.Combine(site.Folder, "iw4x-base.zip");
            using (ZipArchive zip = ZipFile.Open(baseZip, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(StandInExe, Config.LauncherExe);
                foreach (string name in new[] { "main/iw_zeal_00.iwd", "zone/english/zeal_mp.ff", "players/config_mp.cfg", "userraw/zeal_readme.txt" })
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        writer.Write("Stand-in " + name);
            }
            Point(site, "BaseSources", "BaseSha256", baseZip);

            // The DLC package: a few of the manifest's map files at their exact sizes, and one pack.
            string dlcZip = Path.Combine(site.Folder, "iw4x-dlc.zip");
            using (ZipArchive zip = ZipFile.Open(dlcZip, ZipArchiveMode.Create))
            {
                foreach (string[] item in Config.DlcManifest.Split(' ').Select(item => item.Split('|')).Take(6).Where(item => item[0].EndsWith("_load.ff")))
                    using (Stream entry = zip.CreateEntry(item[0]).Open())
                        entry.Write(new byte[int.Parse(item[1])], 0, int.Parse(item[1]));
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("Resurgence/mp_stand_in.ff").Open()))
                    writer.Write("Stand-in DLC pack map");
            }
            Point(site, "DlcSources", "DlcSha256", dlcZip);

            string setup = Path.Combine(site.Folder, "dxsetup.exe");
            File.Copy(StandInExe, setup);
            Point(site, "DirectXSources", "DirectXSha256", setup);

            Random random = new Random();
            foreach (ZealPack pack in ArtPack.All)
            {
                byte[] bytes = new byte[8192];
                random.NextBytes(bytes);
                string path = Path.Combine(site.Folder, pack.FileName);
                File.WriteAllBytes(path, bytes);
                Set(pack, "Source", site.Url + pack.FileName);
                Set(pack, "Sha256", Sha256Of(path));
                Set(pack, "Size", (long)bytes.Length);
            }
        }

        public static string Sha256Of(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream file = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", string.Empty).ToLowerInvariant();
        }

        public static void Point(PackageSite site, string sources, string sha256, string path)
        {
            typeof(Config).GetField(sources).SetValue(null, new[] { site.Url + Path.GetFileName(path) });
            typeof(Config).GetField(sha256).SetValue(null, Sha256Of(path));
        }

        private static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field).SetValue(target, value);
        }
    }
}
