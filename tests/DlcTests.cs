/*
 * Checks SyncDlc on a zip built from the manifest. A first run writes two map files and a pack,
 * but reports the other manifest files as missing. Then the rest of the manifest is laid down at
 * its sizes and one written file is shortened, and a second run rewrites that file and reports the
 * DLC ready.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace BelvoVex
{
    public class DlcTests : TempFolders
    {
        [Fact]
        public void SyncDlcWritesWhatIsMissingAndTellsWhatIsStillMissing()
        {
            string folder = Folder(), zip = Path.Combine(folder, "dlc.zip"), root = Path.Combine(folder, "IW4X");
            // This is the same path SyncDlc builds from root and Config.DlcSubdir, so the test
            // lays its files where the check looks.
            string dir = Path.Combine(new[] { root }.Concat(Config.DlcSubdir).ToArray());
            // inZip holds the very arrays found here, and Except compares arrays by reference, so
            // the later Except removes exactly those two; arrays rebuilt from the same strings
            // would remove nothing.
            string[][] manifest = Config.DlcManifest.Split(' ').Select(item => item.Split('|')).ToArray();
            // Two small map files of the manifest, and one pack.
            string[][] inZip = manifest.Where(item => item[0] == "mp_alpha_load.ff" || item[0] == "mp_backlot_load.ff").ToArray();
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (string[] item in inZip)
                    using (Stream entry = archive.CreateEntry(item[0]).Open()) entry.Write(new byte[int.Parse(item[1])], 0, int.Parse(item[1]));
                // A file in a subfolder of dir makes Resurgence count in result.Packs; the map
                // files at the top level make no pack.
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry("Resurgence/mp_test.ff").Open())) writer.Write("pack map");
            }

            DlcResult partial = Engine.SyncDlc(zip, root, new Progress<Status>(), line => { }, CancellationToken.None);
            Assert.True(partial.MainFolderPresent);
            Assert.False(partial.DlcReady);
            // Note names only the first three bad files in manifest order, so this needs
            // mp_abandon.ff to be among those three.
            Assert.Contains("mp_abandon.ff", partial.Note);
            Assert.Equal(new[] { "Resurgence" }, partial.Packs);

            // Every other manifest file at its size, and one of the zip's files damaged.
            foreach (string[] item in manifest.Except(inZip))
                using (FileStream file = File.Create(Path.Combine(dir, item[0]))) file.SetLength(long.Parse(item[1]));
            // Ten bytes differ from the zip entry's length, so SyncDlc's keep rule rewrites this
            // file on the next run.
            File.WriteAllBytes(Path.Combine(dir, "mp_alpha_load.ff"), new byte[10]);
            DlcResult ready = Engine.SyncDlc(zip, root, new Progress<Status>(), line => { }, CancellationToken.None);
            Assert.True(ready.DlcReady);
            // Note stays null once no manifest file is bad.
            Assert.Null(ready.Note);
            Assert.Null(Engine.CheckFile(Path.Combine(dir, "mp_alpha_load.ff"), 661));
        }
    }
}
