/*
 * Turns on visual styles, then runs MainForm until the window closes.
 */
using System;
using System.Windows.Forms;

namespace BelvoVex
{
    internal static class InstallerEntry
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
