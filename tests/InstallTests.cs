/*
 * Tests the install paths end to end and some pieces of Engine on their own.
 * RunWithStandInPackages serves the packages that StandInPackages.Make builds from a loopback
 * PackageSite and lets a test change them. It then drives MainForm through a mode, a folder and
 * the Download / Update button, and returns the status line. Three tests use it: an install, an
 * install whose DirectX setup can't start, and a repair that launches the game. The rest call
 * Engine.InstallBase, FindGameRoot and CheckFile, and a ZealPack download, directly on files they
 * build.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BelvoVex
{
    public class InstallTests : TempFolders
    {
        [Fact]
        public void DownloadInstallsThePackageAndKeepsThePlayersFiles()
        {
            string folder = Folder();
            // The player's settings file is written before the install, at the same path as an
            // entry of the base package that StandInPackages.Make builds.
            string players = Path.Combine(folder, "IW4X", "players", "config_mp.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(players));
            File.WriteAllText(players, "the player's own settings");
            string status = RunWithStandInPackages("rbInstall", folder, false);
            Assert.StartsWith("BelvoVex IW4X is ready.", status);
            // -1 skips the length check, so this passes only when iw4x.exe starts with MZ and has
            // a PE header.
            Assert.Null(Engine.CheckFile(Path.Combine(folder, "IW4X", "iw4x.exe"), -1));
            Assert.Equal("Stand-in main/iw_zeal_00.iwd", File.ReadAllText(Path.Combine(folder, "IW4X", "main", "iw_zeal_00.iwd")));
            // The player's text survives even though the package carries its own config_mp.cfg, so
            // the install left that file unwritten.
            Assert.Equal("the player's own settings", File.ReadAllText(players));
        }

        [Fact]
        public void AnInstallGoesOnWhenTheDirectXSetupCantStart()
        {
            string status = RunWithStandInPackages("rbInstall", Folder(), false, site =>
            {
                // A setup that isn't a program: starting it fails with a Windows error.
                string setup = Path.Combine(site.Folder, "dxsetup.exe");
                // 4096 zero bytes have no program header; Point re-points DirectXSources and
                // DirectXSha256 at this file, so the download verifies and only starting it fails.
                File.WriteAllBytes(setup, new byte[4096]);
                StandInPackages.Point(site, "DirectXSources", "DirectXSha256", setup);
            });
            // The status still reports ready, so a setup that can't start doesn't stop the
            // install.
            Assert.StartsWith("BelvoVex IW4X is ready.", status);
        }

        [Fact]
        public void RepairMendsTheGameThenGetsTheArtPacksAndStartsIt()
        {
            string game = Path.Combine(Folder(), "IW4X"), damaged = Path.Combine(game, "main", "iw_zeal_00.iwd");
            Directory.CreateDirectory(Path.GetDirectoryName(damaged));
            File.Copy(StandInPackages.StandInExe, Path.Combine(game, Config.LauncherExe));
            // Its length differs from the package entry's, and length is part of what
            // InstallBase's keep rule compares, so the file is rewritten.
            File.WriteAllText(damaged, "damaged");
            // rbVerify is run on the game folder itself with launch on, so the run repairs,
            // fetches the art packs and starts the game.
            Assert.StartsWith("IW4X is updated and repaired.", RunWithStandInPackages("rbVerify", game, true));
            Assert.Equal("Stand-in main/iw_zeal_00.iwd", File.ReadAllText(damaged));
            Assert.All(ArtPack.All, pack => Assert.True(pack.Current(game)));
            // StandIn appends its name and bracketed arguments to started.log in its working
            // directory. A single line of just iw4x.exe therefore means the client started once,
            // in the game folder, with no arguments.
            Assert.Equal("iw4x.exe", ReadWhenThere(Path.Combine(game, "started.log")).Trim());
        }

        // Runs the installer window on the stand-in site's packages: the mode picked, the folder
        // typed in, DLC unchecked, then the Download / Update button. Returns the status line.
        private string RunWithStandInPackages(string mode, string folder, bool launch, Action<PackageSite> change = null)
        {
            string status = null;
            using (PackageSite site = new PackageSite(Folder()))
            {
                StandInPackages.Make(site);
                // change runs after Make, so whatever it re-points replaces Make's settings for
                // this run.
                if (change != null) change(site);
                Window.Drive(async form =>
                {
                    Window.Field<RadioButton>(form, mode).Checked = true;
                    Window.Field<TextBox>(form, "txtFolder").Text = folder;
                    Window.Field<CheckBox>(form, "chkDlc").Checked = false;
                    Window.Field<CheckBox>(form, "chkLaunch").Checked = launch;
                    Window.Field<Button>(form, "btnGo").PerformClick();
                    // The run is over once MainForm's running field turns false; only then is the
                    // status line final.
                    await Window.Until(() => !Window.Field<bool>(form, "running"));
                    status = Window.Field<Label>(form, "lblStatus").Text;
                }, 60);
            }
            return status;
        }

        [Fact]
        public void InstallBaseKeepsAnUnchangedFileAndRewritesAChangedOne()
        {
            string folder = Folder(), zip = Path.Combine(folder, "base.zip"), root = Path.Combine(folder, "IW4X");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (string name in new[] { "main/kept.cfg", "main/changed.cfg" })
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("original");
            // The first run writes both files, since neither exists yet.
            Engine.InstallBase(zip, root, new Progress<Status>(), line => { }, CancellationToken.None, Config.SkipAlways);
            // Same length and time: taken as the same file. Another length: rewritten.
            string kept = Path.Combine(root, "main", "kept.cfg"), changed = Path.Combine(root, "main", "changed.cfg");
            DateTime time = File.GetLastWriteTime(kept);
            // ORIGINAL has the same length as original, and restoring the time makes length and
            // time match, so the keep rule treats the file as unchanged though its content
            // differs.
            File.WriteAllText(kept, "ORIGINAL");
            File.SetLastWriteTime(kept, time);
            // Twelve bytes against eight in the zip, so the length test fails and this file is
            // rewritten.
            File.WriteAllText(changed, "damaged file");
            string log = null;
            // Each call replaces log, so it ends up with InstallBase's last line, the written and
            // kept counts.
            Engine.InstallBase(zip, root, new Progress<Status>(), line => log = line, CancellationToken.None, Config.SkipAlways);
            Assert.Equal("ORIGINAL", File.ReadAllText(kept));
            Assert.Equal("original", File.ReadAllText(changed));
            Assert.Contains("1 files written, 1 kept", log);
        }

        [Fact]
        public void FindGameRootLooksInTheFolderAndItsSubfolders()
        {
            string folder = Folder(), game = Path.Combine(folder, "IW4X");
            Directory.CreateDirectory(game);
            File.Copy(StandInPackages.StandInExe, Path.Combine(game, Config.LauncherExe));
            // The launcher sits one level down, so it is found among the folder's subfolders.
            Assert.Equal(game, Engine.FindGameRoot(folder));
            // Here the launcher sits in the folder passed in.
            Assert.Equal(game, Engine.FindGameRoot(game));
            Assert.Null(Engine.FindGameRoot(Path.Combine(folder, "missing")));
            // An empty or missing folder gives null rather than an exception.
            Assert.Null(Engine.FindGameRoot(""));
        }

        [Fact]
        public void CheckFileNamesADamagedProgramAndAWrongSize()
        {
            string folder = Folder(), exe = Path.Combine(folder, "iw4x.exe"), map = Path.Combine(folder, "mp_x.ff");
            File.Copy(StandInPackages.StandInExe, exe);
            Assert.Null(Engine.CheckFile(exe, -1));
            File.WriteAllBytes(exe, new byte[4096]);
            // 4096 zero bytes pass the length minimum but don't start with MZ, so the header check
            // fails.
            Assert.Equal("no Windows program header", Engine.CheckFile(exe, -1));
            File.WriteAllBytes(map, new byte[10]);
            // A .ff file gets only the size checks; 10 bytes against the expected 12 gives this
            // reason.
            Assert.Equal("10 bytes, expected 12", Engine.CheckFile(map, 12));
            Assert.Null(Engine.CheckFile(map, 10));
            Assert.Equal("missing", Engine.CheckFile(Path.Combine(folder, "none.ff"), -1));
        }

        [Fact]
        public async Task AnArtPackIsDownloadedVerifiedAndStamped()
        {
            string root = Folder();
            using (PackageSite site = new PackageSite(Folder()))
            {
                string file = Path.Combine(site.Folder, "z_test.iwd");
                File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
                // The hash passed in is the site file's own and 8 is its length, so Ensure's
                // download verifies.
                ZealPack pack = new ZealPack("z_test.iwd", site.Url + "z_test.iwd", StandInPackages.Sha256Of(file), 8,
                    "test pack", "the test pack", "test.verified");
                await pack.Ensure(root, new Progress<Status>(), line => { }, CancellationToken.None);
                Assert.True(pack.Current(root));
                // Same length with other bytes makes Current false, so Current checks more than
                // the file's size.
                File.WriteAllBytes(Path.Combine(root, "userraw", "z_test.iwd"), new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 });
                Assert.False(pack.Current(root));
            }
        }
    }
}
