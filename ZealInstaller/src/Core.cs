/*
 * Gathers shared helpers. Status carries a progress message and fraction to IProgress consumers.
 * DirectX and SmartAppControl inspect the PC for the runtime DLLs and for the Windows policy that
 * blocks the launcher. UserFacingException carries an error meant for display, with an optional
 * manual-download address. Fmt turns byte counts into readable sizes for download and error text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace BelvoVex
{
    public class Status
    {
        public string Text;
        public double Fraction = -1; // -1 = indeterminate
        public Status(string text, double fraction) { Text = text; Fraction = fraction; }
        public static Status Of(string text, double fraction) { return new Status(text, fraction); }
    }

    // DirectX 9 runtime files IW4X needs; Missing() lists those not present in the
    // 32-bit system folder.
    public static class DirectX
    {
        public const string WebSetupUrl = "https://download.microsoft.com/download/1/7/1/1718ccc4-6315-4d8e-9543-8e28a4e18c4c/dxwebsetup.exe";

        private static string Sys32Bit()
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // On 64-bit Windows the 32-bit system DLLs live in SysWOW64, so that folder is checked
            // there, and System32 is checked elsewhere.
            return Path.Combine(windows, Environment.Is64BitOperatingSystem ? "SysWOW64" : "System32");
        }

        public static List<string> Missing()
        {
            string dir = Sys32Bit();
            // Checks only that each file exists, not its version; the result keeps the order of
            // Needed.
            return Needed.Where(n => !File.Exists(Path.Combine(dir, n))).ToList();
        }

        // The needed files that are present.
        public static List<string> Present() { return Needed.Except(Missing()).ToList(); }

        /// <summary>
        /// Declared after the methods, but as a static initializer it is set before any of them
        /// run.
        /// </summary>
        private static readonly string[] Needed = { "d3dx9_43.dll", "xinput1_3.dll" };
    }

    // Smart App Control blocks iw4x.exe outright ("An Application Control policy has
    // blocked this file"). The installer can't allow its own launcher past it.
    // Values: 0 Off, 1 On (locked), 2 Evaluation.
    public static class SmartAppControl
    {
        public const string Help =
            "Windows Smart App Control is ON on this PC. It blocks IW4X, because the IW4X " +
            "programs aren't signed by their developers (there is no way to allow just one app).\n\n" +
            "To play, turn it off:\n" +
            "Windows Security -> App & browser control -> Smart App Control settings -> Off\n\n" +
            "On an up-to-date Windows 11 (April 2026 update or newer) you can turn it back on later from the same page.";

        /// <summary>
        /// Returns the DWORD value, or -1 when the key or value is missing, the value isn't a
        /// DWORD, or reading throws for any reason.
        /// </summary>
        public static int State()
        {
            try
            {
                // Registry64 reads the 64-bit registry view even from a 32-bit process.
                using (RegistryKey reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = reg.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CI\Policy"))
                {
                    object v = key == null ? null : key.GetValue("VerifiedAndReputablePolicyState");
                    return v is int ? (int)v : -1;
                }
            }
            catch { return -1; }
        }

        public static void OpenSettings()
        {
            // appbrowser opens the Windows Security page directly; windowsdefender: is the
            // fallback.
            string[] targets = new[] { "windowsdefender://appbrowser", "windowsdefender:" };
            // Stops at the first target that starts. If every target throws, nothing opens and no
            // error is raised.
            foreach (string target in targets)
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
                    break;
                }
                catch { }
            }
        }
    }

    public class UserFacingException : Exception
    {
        /// <summary>
        /// Set by ValidateArchive and passed by EnsurePackage to its fallback; null when no manual
        /// page is given.
        /// </summary>
        public string ManualUrl;
        public UserFacingException(string msg, string manualUrl = null) : base(msg) { ManualUrl = manualUrl; }
    }

    public static class Fmt
    {
        /// <summary>
        /// Uses 1024-based units. 346607551 bytes is about 330.55 MB and prints as 330.6 MB, and
        /// 24597 bytes prints as 24 KB.
        /// </summary>
        public static string Size(double bytes)
        {
            if (bytes >= 1024.0 * 1024 * 1024) return (bytes / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
            if (bytes >= 1024.0 * 1024) return (bytes / (1024.0 * 1024)).ToString("0.0") + " MB";
            return (bytes / 1024.0).ToString("0") + " KB";
        }
    }
}
