/*
 * Keeps optional packs in the game's userraw folder up to date without ever blocking play.
 * ZealPack.Current trusts an installed file only when its size matches and a stamp file under
 * .zeal-update matches the file. When that check fails, Ensure either re-hashes a right-sized file
 * in place or downloads into a .download file, verifies it through Downloader, moves it into place
 * and writes the stamp. EnsureWithWindow runs Ensure on a worker thread behind a modal dialog
 * whose closing cancels it. ArtPack runs every listed pack in turn.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelvoVex
{
    // An extra package downloaded on its own, outside the game archives, into
    // userraw. A stamp file records that the installed copy was verified.
    // Skipping never blocks playing.
    public sealed class ZealPack
    {
        /// <summary>
        /// Size is compared with the file's length before any hashing. Sha256 must be 64 lowercase
        /// hex digits, or VerifyPackage refuses the file.
        /// </summary>
        public readonly string FileName, Source, Sha256;
        public readonly long Size;
        /// <summary>
        /// label names the pack in progress and error text, what names it in log and window text,
        /// and stampFile is the stamp's file name.
        /// </summary>
        private readonly string label, what, stampFile;
        public ZealPack(string fileName, string source, string sha256, long size,
                        string label, string what, string stampFile)
        { FileName = fileName; Source = source; Sha256 = sha256; Size = size; this.label = label;
          this.what = what; this.stampFile = stampFile; }

        /// <summary>
        /// Packs go in root/userraw, and their stamps go in root/.zeal-update.
        /// </summary>
        private string Target(string root) { return Path.Combine(Path.Combine(root, "userraw"), FileName); }
        private string Stamp(string root) { return Path.Combine(Path.Combine(root, ".zeal-update"), stampFile); }
        /// <summary>
        /// Ties the stamp to this hash and to the file's exact length and write time, so replacing
        /// or touching the file after verification makes Current false without rehashing. Example:
        /// a 346607551-byte file gives the hash, 346607551 and its tick count, space separated.
        /// </summary>
        private string StampText(FileInfo info)
        { return Sha256 + " " + info.Length + " " + info.LastWriteTimeUtc.Ticks; }

        public bool Current(string root)
        {
            FileInfo file = new FileInfo(Target(root));
            // A wrong length fails at once; only a right-sized file costs a read of the stamp.
            if (!file.Exists || file.Length != Size) return false;
            // A missing stamp throws FileNotFoundException, which is an IOException, so an
            // unmarked file counts as not current.
            try { return File.ReadAllText(Stamp(root)) == StampText(file); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private void Mark(string root)
        {
            // Mark must run only once the file is in its final place, because the stamp records
            // that file's current length and write time.
            Directory.CreateDirectory(Path.GetDirectoryName(Stamp(root)));
            File.WriteAllText(Stamp(root), StampText(new FileInfo(Target(root))));
        }

        public async Task Ensure(string root, IProgress<Status> progress, Action<string> log, CancellationToken ct)
        {
            if (Current(root)) return;
            string target = Target(root);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (File.Exists(target) && new FileInfo(target).Length == Size)
            {
                // Present but unmarked: verify it in place instead of downloading it again.
                try
                {
                    // Only a UserFacingException, such as a hash mismatch, falls through to
                    // downloading; cancellation still propagates to the caller.
                    await Downloader.VerifyPackage(target, Sha256, label, progress, ct).ConfigureAwait(false);
                    Mark(root); return;
                }
                catch (UserFacingException) { } // bad file - fetch a fresh copy
            }

            string temp = target + ".download";
            // A partial file longer than the pack can't be a prefix of it and is removed. A
            // shorter one is kept so DownloadFile resumes from its length.
            if (File.Exists(temp) && new FileInfo(temp).Length > Size) File.Delete(temp);
            log("Downloading " + what + "...");
            await Downloader.DownloadFile(Source, temp, label, progress, log, ct).ConfigureAwait(false);
            // A failed hash deletes the temp file, so the next run starts over instead of resuming
            // into bad bytes.
            try
            { await Downloader.VerifyPackage(temp, Sha256, label, progress, ct).ConfigureAwait(false); }
            catch (UserFacingException) { File.Delete(temp); throw; }
            // File.Move won't replace an existing file, so the old copy is deleted first, and only
            // after the new one verified.
            if (File.Exists(target)) File.Delete(target);
            File.Move(temp, target);
            Mark(root);
            log("Installed " + FileName + ".");
        }

        // Shows a small window while the pack downloads; closing it skips the pack
        // for now, and it is picked up on a later run.
        public void EnsureWithWindow(string root, Action<string> log)
        {
            // A pack that is already current shows no window at all.
            if (Current(root)) return;
            using (CancellationTokenSource cancel = new CancellationTokenSource())
            using (Form form = new Form
            {
                Text = "Zeal Ranked", Width = 460, Height = 155,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false,
                BackColor = Color.FromArgb(24, 24, 24), ForeColor = Color.Gold
            })
            {
                Label label = new Label { Text = "Getting " + what + "...", AutoSize = false,
                                          Left = 22, Top = 22, Width = 410, Height = 48 };
                form.Controls.Add(label);
                bool done = false;
                // Closing before the work ends is refused. It cancels the download and keeps the
                // window open until the worker sets done and closes it, so ShowDialog returns, and
                // the token source is disposed, only after Ensure has stopped.
                form.FormClosing += (sender, args) =>
                {
                    if (done) return;
                    args.Cancel = true;
                    cancel.Cancel();
                    label.Text = "Skipping for now...";
                };
                // Created on the UI thread, so Progress posts each report back to that thread.
                // Reports after cancellation are dropped so the skipping text stays.
                Progress<Status> progress = new Progress<Status>(status =>
                {
                    if (done || cancel.IsCancellationRequested) return;
                    label.Text = status.Text + "\nClose this window to play without it for now.";
                });
                // ShowDialog runs its own message loop, so the download starts from
                // Shown (a later message) rather than before it.
                form.Shown += (sender, args) => Task.Run(async () =>
                {
                    try
                    {
                        await Ensure(root, progress, log, cancel.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Cancellation and failures both end here, so the pack stays uninstalled
                        // and the window still closes.
                        log(FileName + " not installed: " + ex.Message);
                    }
                    // BeginInvoke moves the close onto the UI thread. done is set first, so
                    // FormClosing lets the close through.
                    form.BeginInvoke(new Action(() => { done = true; form.Close(); }));
                });
                form.ShowDialog();
            }
        }
    }

    // The extra packs, in install order.
    public static class ArtPack
    {
        /// <summary>
        /// Each pack has its own stamp file, so one pack being verified says nothing about the
        /// other.
        /// </summary>
        public static readonly ZealPack Art = new ZealPack("z_cordite_art.iwd",
            "https://downloads.example/downloads/packages/art-fbe1db9140c78be7/z_cordite_art.iwd",
            "fbe1db9140c78be72f70144a4ec85323bc3877101d37b87747b3cf9081567f6f", 346607551L,
            "art pack", "the Zeal art pack (map looks, cosmetics)", "art.verified");
        public static readonly ZealPack SkyHd = new ZealPack("z_cordite_sky_hd.iwd",
            "https://downloads.example/downloads/packages/sky-e3b8af531e3e4a09/z_cordite_sky_hd.iwd",
            "e3b8af531e3e4a09289f20b15072c1d9568b7d0d1017f6a9a0803f9466b2e48e", 336880845L,
            "HD sky pack", "the HD sky pack (map look skies)", "sky_hd.verified");

        /// <summary>
        /// The order of this array is the order in which EnsureWithWindow installs the packs.
        /// </summary>
        public static readonly ZealPack[] All = { Art, SkyHd };

        public static void EnsureWithWindow(string root, Action<string> log)
        {
            // Packs run one at a time, each in its own window, and skipping one still shows the
            // next.
            foreach (ZealPack pack in All) pack.EnsureWithWindow(root, log);
        }
    }
}
