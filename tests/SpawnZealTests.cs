/*
 * Checks that SpawnZeal starts zeal-launcher.exe from its own folder with --zeal-play ahead of its
 * own arguments, and how WindowsArguments.Join quotes an argument list.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BelvoVex
{
    public class SpawnZealTests : TempFolders
    {
        [Fact]
        public void StartsZealLauncherBesideItWithThePlayFlagFirst()
        {
            string folder = Folder();
            File.Copy(typeof(WindowsArguments).Assembly.Location, Path.Combine(folder, "SpawnZeal.exe"));
            // The program copied here writes its name and each argument in brackets to started.log
            // in this folder.
            File.Copy(StandInPackages.StandInExe, Path.Combine(folder, "zeal-launcher.exe"));
            // The command line parses to two arguments, "a b" and "c", which must reach the
            // launcher unsplit.
            using (Process spawn = Process.Start(new ProcessStartInfo(Path.Combine(folder, "SpawnZeal.exe"), "\"a b\" c") { UseShellExecute = false }))
                Assert.True(spawn.WaitForExit(30000));
            // SpawnZeal doesn't wait for the launcher, so its log may come a moment later.
            Assert.Equal("zeal-launcher.exe [--zeal-play] [a b] [c]", ReadWhenThere(Path.Combine(folder, "started.log")).Trim());
        }

        [Fact]
        public void JoinQuotesEachArgumentAndEscapesOnlyWhatNeedsIt()
        {
            // An empty argument still becomes a pair of quotes, so it isn't dropped.
            Assert.Equal("\"\" \"x y\"", WindowsArguments.Join(new[] { "", "x y" }));
            Assert.Equal("\"a\\\"b\"", WindowsArguments.Join(new[] { "a\"b" }));
            // Backslashes double only before a quote or at the end.
            Assert.Equal("\"a\\\\\\\"b\" \"c:\\dir\\\\\" \"c:\\dir\\x\"", WindowsArguments.Join(new[] { "a\\\"b", "c:\\dir\\", "c:\\dir\\x" }));
        }
    }
}
