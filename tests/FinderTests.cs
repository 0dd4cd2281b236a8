/*
 * Checks that MainForm, without any input from the test, finds an install placed in the profile's
 * Games folder, one of the places InstallFinder.Find looks. It expects rbVerify to be picked and
 * the install's folder to be in txtFolder.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace BelvoVex
{
    public class FinderTests
    {
        [Fact]
        public void TheStartupScanSwitchesToUpdateWithTheInstallFound()
        {
            // An install in the profile's Games folder, one of the places looked in; removed after.
            string games = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games");
            // Only when the test creates Games itself does finally delete all of it; otherwise
            // only its own subfolder is removed.
            bool madeGames = !Directory.Exists(games);
            string game = Path.Combine(games, "belvovex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(game);
            try
            {
                File.Copy(StandInPackages.StandInExe, Path.Combine(game, Config.LauncherExe));
                Window.Drive(async form =>
                {
                    Assert.True(Window.Field<RadioButton>(form, "rbVerify").Checked);
                    Assert.Equal(game, Window.Field<TextBox>(form, "txtFolder").Text);
                }, 60);
            }
            finally { Directory.Delete(madeGames ? games : game, true); }
        }
    }
}
