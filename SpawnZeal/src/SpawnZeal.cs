/*
 * Starts a launcher executable that sits beside this assembly, passing a fixed leading flag
 * followed by the caller's own arguments, and returns without waiting for it. Join turns those
 * arguments into one Windows command line so each survives splitting intact, and any failure is
 * shown in an error box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace BelvoVex
{
    internal static class LaunchEntry
    {
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                string appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string zealLauncher = Path.Combine(appDir, "zeal-launcher.exe");
                // A missing launcher goes through the catch block's message box rather than
                // crashing.
                if (!File.Exists(zealLauncher))
                    throw new IOException("The Zeal launcher is missing. Run Update / repair from updates.example/downloads/zeal-installer.exe.");

                ProcessStartInfo startInfo = new ProcessStartInfo(
                    zealLauncher,
                    WindowsArguments.Join(new[] { "--zeal-play" }.Concat(args)));
                startInfo.WorkingDirectory = appDir;
                startInfo.UseShellExecute = false;
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Zeal Ranked", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    public static class WindowsArguments
    {
        /// <summary>
        /// Every argument is wrapped in quotes, even an empty one, which becomes "".
        /// </summary>
        public static string Join(System.Collections.Generic.IEnumerable<string> arguments)
        {
            var quoted = new System.Collections.Generic.List<string>();
            foreach (string argument in arguments)
            {
                var item = new System.Text.StringBuilder("\"");
                int slashes = 0;
                foreach (char character in argument)
                {
                    if (character == '\\')
                    {
                        slashes++;
                        continue;
                    }
                    // Backslashes only need doubling before a quote, and the quote gets one more,
                    // so a\"b becomes a\\\"b.
                    item.Append('\\', character == '"' ? slashes * 2 + 1 : slashes);
                    item.Append(character);
                    slashes = 0;
                }
                // Trailing backslashes are doubled so they don't escape the closing quote.
                item.Append('\\', slashes * 2);
                item.Append('"');
                quoted.Add(item.ToString());
            }
            return string.Join(" ", quoted.ToArray());
        }
    }
}
