/*
 * Fetches and checks package files. DownloadFile streams an HTTPS address into a file, resumes
 * from the file's current length with a Range request, checks every response header it relies on
 * and retries dropped transfers. EnsurePackage passes each source through DownloadFile and
 * VerifyPackage, and falls back to a caller-supplied file when all sources fail. VerifyPackage
 * compares a SHA-256 on a worker thread, and ValidateArchive with Archive.Detect rejects a damaged
 * zip before extraction. The ArcEntry types give archive entries and loose files one shape with an
 * Open stream.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BelvoVex
{
    public static class Downloader
    {
        // One client for the whole run: keeps the connection alive between files.
        // Automatic redirects are off.
        private static readonly HttpClient Http = CreateClient();

        /// <summary>
        /// Plain http is accepted only for loopback hosts. Any other scheme, or a relative or
        /// malformed address, is refused before a request is made.
        /// </summary>
        private static void RequireSecureDownload(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                (uri.Scheme != Uri.UriSchemeHttps &&
                 !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
                throw new UserFacingException("Downloads require a secure HTTPS address.");
        }

        /// <summary>
        /// With redirects off, a redirect response reaches DownloadFile, which refuses it rather
        /// than following it. The infinite timeout means no overall limit cuts a large transfer
        /// short; only the token stops it.
        /// </summary>
        private static HttpClient CreateClient()
        {
            HttpClientHandler handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            };
            HttpClient http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ZealInstaller/1.39.34");
            http.DefaultRequestHeaders.Accept.ParseAdd("application/octet-stream,*/*;q=0.8");
            return http;
        }

        // Downloads startUrl to dest, resuming from whatever dest already holds.
        // A dropped connection is retried, keeping what's already in the file.
        public static async Task DownloadFile(string startUrl, string dest, string label,
            IProgress<Status> progress, Action<string> log, CancellationToken ct)
        {
            // Up to 12 attempts, 6 seconds apart; the wait between attempts also observes ct.
            const int maxAttempts = 12, retryWaitSeconds = 6;

            RequireSecureDownload(startUrl);
            long total = 0;
            long done = 0;
            string url = startUrl;
            for (int attempt = 1; ; attempt++)
            {
                // Read again on every attempt, so a retry continues from whatever the previous
                // attempt wrote.
                long resumeFrom = File.Exists(dest) ? new FileInfo(dest).Length : 0;
                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);
                using (CancellationTokenSource requestCancel = new CancellationTokenSource())
                {
                    try
                    {
                        // The caller's token cancels this attempt's own source, and the
                        // registration is removed when the attempt ends.
                        using (CancellationTokenRegistration externalCancel = ct.Register(requestCancel.Cancel))
                        {
                            if (resumeFrom > 0)
                                req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(resumeFrom, null);

                            using (HttpResponseMessage resp = await Http.SendAsync(
                                req, HttpCompletionOption.ResponseHeadersRead, requestCancel.Token).ConfigureAwait(false))
                            {
                                // A redirect is a user-facing error and is rethrown without a
                                // retry.
                                if (resp.StatusCode == HttpStatusCode.Moved || resp.StatusCode == HttpStatusCode.Redirect
                                    || resp.StatusCode == HttpStatusCode.TemporaryRedirect || (int)resp.StatusCode == 308)
                                    throw new UserFacingException(label + " returned an unsafe redirect.");

                                if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                                {
                                    // The partial file no longer fits the server's copy: start over.
                                    File.Delete(dest);
                                    // Thrown as an ordinary exception so it counts as a failed
                                    // attempt; the next attempt finds no file and requests the
                                    // whole thing.
                                    throw new InvalidOperationException("the server refused the resumed download range");
                                }

                                // A 206 reply passes straight on. Any other non-success status
                                // throws HttpRequestException, which is retried.
                                if (resp.StatusCode != HttpStatusCode.PartialContent)
                                    resp.EnsureSuccessStatusCode();

                                FileMode mode = FileMode.Append;
                                if (resp.StatusCode == HttpStatusCode.PartialContent)
                                {
                                    System.Net.Http.Headers.ContentRangeHeaderValue range = resp.Content.Headers.ContentRange;
                                    // The server must resume exactly where the file ends, in
                                    // bytes, and state the full size. Example: with 104857600
                                    // bytes on disk for a 346607551-byte file, the header must
                                    // read 104857600 to 346607550 of 346607551, which gives a
                                    // total of 346607551.
                                    if (range == null || !range.From.HasValue || range.From.Value != resumeFrom ||
                                        range.Unit != "bytes")
                                        throw new InvalidOperationException("the server returned an invalid resume range");
                                    if (!resp.Content.Headers.ContentLength.HasValue || !range.To.HasValue ||
                                        !range.Length.HasValue || range.To.Value + 1 != range.Length.Value)
                                        throw new InvalidOperationException("the server returned an invalid file length");
                                    total = range.Length.Value;
                                }
                                else
                                {
                                    // The whole file, from the start.
                                    if (!resp.Content.Headers.ContentLength.HasValue)
                                        throw new InvalidOperationException("the server returned an invalid file length");
                                    // A 200 reply ignored the Range header, so the file is
                                    // rewritten from zero with Create.
                                    resumeFrom = 0;
                                    total = resp.Content.Headers.ContentLength.Value;
                                    mode = FileMode.Create;
                                }
                                // Only the bytes still to come need room: 346607551 - 104857600 =
                                // 241749951 in the resume example, or the whole length after a
                                // 200.
                                CheckFreeSpace(dest, total - resumeFrom);

                                System.Net.Http.Headers.MediaTypeHeaderValue responseType = resp.Content.Headers.ContentType;
                                // Checked before the file is opened, so an error page can't
                                // truncate or append to the partial file.
                                if (responseType != null &&
                                    (new[] { "text/html", "application/json", "text/xml" }).Contains(responseType.MediaType))
                                    throw new InvalidOperationException("the server returned a web page instead of a file");

                                using (Stream response = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                using (FileStream file = new FileStream(dest, mode, FileAccess.Write, FileShare.None, 1 << 20))
                                {
                                    byte[] buf = new byte[1 << 20]; // 1 MB per read
                                    done = resumeFrom;
                                    Stopwatch sw = Stopwatch.StartNew();
                                    double smooth = 0;
                                    int n;
                                    // Reads and writes observe the per-attempt token, so
                                    // cancellation stops a transfer mid-stream.
                                    while ((n = await response.ReadAsync(buf, 0, buf.Length, requestCancel.Token).ConfigureAwait(false)) > 0)
                                    {
                                        requestCancel.Token.ThrowIfCancellationRequested();
                                        await file.WriteAsync(buf, 0, n, requestCancel.Token).ConfigureAwait(false);
                                        done += n;
                                        // Smooth the speed with an exponential moving average
                                        // (~2s time constant).
                                        double dt = sw.Elapsed.TotalSeconds;
                                        sw.Restart();
                                        if (dt > 0)
                                        {
                                            double inst = n / dt;
                                            // Each reading moves the estimate by 1 - e^(-dt/2) of
                                            // the gap: a 0.5 s step moves it about 22%, a 2 s step
                                            // about 63%. The first reading is taken as is.
                                            smooth = smooth <= 0 ? inst : smooth + (1.0 - Math.Exp(-dt / 2.0)) * (inst - smooth);
                                        }
                                        // The fraction falls back to -1 (indeterminate) when the
                                        // total is zero.
                                        progress.Report(new Status(
                                            "Downloading " + label + " - " + Fmt.Size(done) + " of " + Fmt.Size(total) +
                                            " (" + Fmt.Size(smooth) + "/s)", total == 0 ? -1 : (double)done / total));
                                    }
                                    // A stream that closes short raises IOException, so the next
                                    // attempt resumes from the bytes already written.
                                    if (done != total) throw new IOException("download ended early");
                                }
                                return; // finished normally
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (UserFacingException) { throw; }
                    catch (Exception ex)
                    {
                        // Cancellation and user-facing errors have already been rethrown above, so
                        // only failed transfers reach this count.
                        if (attempt >= maxAttempts)
                            throw new UserFacingException(label + ": " + ex.Message);
                        // Failures before the last attempt only log and wait; the 12th failure
                        // becomes a UserFacingException carrying its message.
                        log(label + " dropped the connection, retrying (" + attempt + " of " + maxAttempts + ")...");
                    }
                }

                await Task.Delay(TimeSpan.FromSeconds(retryWaitSeconds), ct).ConfigureAwait(false);
            }
        }

        // Gets a package from the first of its sources that downloads and verifies; returns its
        // path. When every source fails, the fallback is asked for a file (a null from it is an
        // error); with no fallback the result is empty.
        public static async Task<string[]> EnsurePackage(string[] sources, string expectedSha256, string dest, string what,
            IProgress<Status> progress, Action<string> log, CancellationToken ct, Func<string, Task<string>> fallback = null)
        {
            // DownloadFile and VerifyPackage always report, so a missing progress gets one that
            // does nothing.
            if (progress == null) progress = new Progress<Status>();
            // Holds the last user-facing failure, whose ManualUrl goes to the fallback; it stays
            // null when sources is empty.
            UserFacingException last = null;
            foreach (string source in sources)
            {
                try
                {
                    // A failed download leaves dest as it is; only a failed verification deletes
                    // it.
                    await DownloadFile(source, dest, what, progress, log, ct);
                    try { await VerifyPackage(dest, expectedSha256, what, progress, ct); }
                    // A bad file is removed, so the next source doesn't resume into it.
                    catch (UserFacingException) { File.Delete(dest); throw; }
                    return new[] { dest };
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Any failure other than cancellation is logged, and the loop moves on to the
                    // next source.
                    last = ex as UserFacingException ?? last;
                    log("Couldn't get the " + what + " from " + source + ": " + ex.Message);
                }
            }
            // With no working source and no fallback, the caller gets an empty array rather than
            // an exception.
            if (fallback == null) return new string[0];
            // The fallback receives a manual page address or null, and returns a local path or
            // null.
            string path = await fallback(last == null ? null : last.ManualUrl);
            if (path == null)
                throw new UserFacingException("The " + what + " couldn't be downloaded. Get it from " + Config.ManualPageUrl, Config.ManualPageUrl);
            return new[] { path };
        }

        // Checks a downloaded file's SHA-256 against the expected value.
        public static async Task VerifyPackage(string path, string expectedSha256, string label,
            IProgress<Status> progress, CancellationToken ct)
        {
            // A null value, uppercase hex, or anything other than exactly 64 lowercase hex digits
            // is refused before the file is opened.
            if (!Regex.IsMatch(expectedSha256 ?? string.Empty, "\\A[0-9a-f]{64}\\z"))
                throw new UserFacingException("This installer is missing its package verification information.");
            // Hashing runs on the thread pool so a large file doesn't block the caller. ct is
            // checked once per 1 MB block.
            await Task.Run(delegate {
                using (SHA256 sha = SHA256.Create())
                using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read,
                                                         FileShare.Read, 1 << 20))
                {
                    byte[] buffer = new byte[1 << 20];
                    Stopwatch timer = Stopwatch.StartNew();
                    long read = 0;
                    // Reports 0 first, then at most once every 250 ms, as the fraction of the
                    // file's length read so far.
                    progress.Report(new Status("Verifying " + label + "...", 0));
                    int bytes;
                    while ((bytes = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        sha.TransformBlock(buffer, 0, bytes, null, 0);
                        read += bytes;
                        if (timer.ElapsedMilliseconds >= 250)
                        {
                            progress.Report(new Status("Verifying " + label + "...",
                                                       (double)read / input.Length));
                            timer.Restart();
                        }
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    // Formats the hash as lowercase hex without dashes so it can be compared with
                    // the expected string.
                    string actual = BitConverter.ToString(sha.Hash).Replace("-", string.Empty)
                                                .ToLowerInvariant();
                    if (actual != expectedSha256)
                        throw new UserFacingException("The " + label + " file failed verification. " +
                            "Download a fresh copy from downloads.example.");
                }
            }, ct).ConfigureAwait(false);
        }

        // Fails fast when the drive is about to fill up, instead of dying
        // hundreds of megabytes into a failed copy. Only the gap beyond what's
        // already on disk needs room.
        private static void CheckFreeSpace(string path, long needed)
        {
            // A failed drive check is ignored.
            try
            {
                // Resolves the drive from the full path, so a relative path is checked against the
                // working directory's drive.
                string root = Path.GetPathRoot(Path.GetFullPath(path));
                DriveInfo drive = new DriveInfo(root);
                // A drive that isn't ready is not checked at all.
                if (drive.IsReady && drive.AvailableFreeSpace < needed)
                    throw new UserFacingException("Not enough free space on " + drive.Name + ". You need about "
                        + Fmt.Size(needed) + " free but only have " + Fmt.Size(drive.AvailableFreeSpace) + ".");
            }
            catch (UserFacingException) { throw; }
            catch { }
        }

        // A corrupt archive would otherwise start a multi-gigabyte extract that
        // dies hundreds of megabytes in, leaving whatever the target folder held.
        // ZipFile's directory scan catches a damaged or truncated download in
        // milliseconds, before anything is deleted.
        public static void ValidateArchive(string path, string label, string manualUrl)
        {
            // A .7z file passes without any check; only zip files get their directory read.
            ArchiveKind kind = Archive.Detect(path);
            if (kind == ArchiveKind.SevenZip) return;
            try
            {
                // An unknown format goes through the same catch, so the user sees the same
                // message.
                if (kind != ArchiveKind.Zip) throw new InvalidDataException("unknown format");
                // Folder entries have an empty Name, so a zip that holds only folders counts as
                // empty.
                using (ZipArchive archive = ZipFile.OpenRead(path))
                    if (!archive.Entries.Any(e => e.Name.Length > 0)) throw new InvalidDataException("empty");
            }
            catch (Exception ex)
            {
                // Every other exception is wrapped, with manualUrl attached for the caller.
                if (ex is UserFacingException) throw;
                throw new UserFacingException("The " + label + " download isn't a valid .zip or .7z file. "
                    + "Please download a fresh copy from downloads.example.", manualUrl);
            }
        }
    }

    public enum ArchiveKind { Zip, SevenZip, Unknown }

    public static class Archive
    {
        // Tells the format from the file's first bytes; a file too short or unreadable is Unknown.
        public static ArchiveKind Detect(string path)
        {
            // Six bytes cover the longer signature; four are enough for a zip.
            byte[] head = new byte[6];
            try
            {
                using (FileStream file = File.OpenRead(path))
                    if (file.Read(head, 0, head.Length) < 4) return ArchiveKind.Unknown;
            }
            catch { return ArchiveKind.Unknown; }
            // "PK\x03\x04" starts a zip, "PK\x05\x06" an empty one.
            if (head[0] == 'P' && head[1] == 'K' && ((head[2] == 3 && head[3] == 4) || (head[2] == 5 && head[3] == 6)))
                return ArchiveKind.Zip;
            // A file of 4 or 5 bytes leaves zeros in the rest of head, so it can't match this
            // six-byte signature.
            if (head.SequenceEqual(new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C })) return ArchiveKind.SevenZip;
            return ArchiveKind.Unknown;
        }
    }

    // One file the installer can add or keep in the IW4X folder.
    public abstract class ArcEntry
    {
        public string FullName;   // path inside the archive, always "/" separated
        public string Name;       // file name with no folder part
        /// <summary>
        /// Uncompressed size for a zip entry, and file length for a file on disk.
        /// </summary>
        public long Length;
        /// <summary>
        /// Each call returns a new stream, which the caller disposes.
        /// </summary>
        public abstract Stream Open();
        protected ArcEntry() { }
        // Full local path for entries that come straight off disk (loose kit folder);
        // null for entries that live inside an archive.
        public virtual string DiskPath { get { return null; } }

        // Archive entry's last-write time (local), null for plain files on disk.
        public virtual DateTime? LastWrite { get { return null; } }
    }

    internal class ZipArcEntry : ArcEntry
    {
        private readonly ZipArchiveEntry e;
        /// <summary>
        /// Copies the names and uncompressed length at construction. Open still needs the owning
        /// ZipArchive to be open.
        /// </summary>
        public ZipArcEntry(ZipArchiveEntry e) { this.e = e; FullName = e.FullName; Name = e.Name; Length = e.Length; }
        public override Stream Open() { return e.Open(); }
        /// <summary>
        /// Converts the entry's timestamp to local time.
        /// </summary>
        public override DateTime? LastWrite { get { return e.LastWriteTime.LocalDateTime; } }
    }

    internal class DiskArcEntry : ArcEntry
    {
        private readonly string path;
        public DiskArcEntry(string path, string rel)
        {
            // rel is taken as given for FullName. Length is read once here and does not follow
            // later changes to the file.
            this.path = path; FullName = rel; Name = Path.GetFileName(path); Length = new FileInfo(path).Length;
        }
        /// <summary>
        /// Opens the file read-only and lets other readers share it while it is open.
        /// </summary>
        public override Stream Open() { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20); }
        public override string DiskPath { get { return path; } }
    }
}
