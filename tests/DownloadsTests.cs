/*
 * Tests Downloader against a PackageSite on loopback. A download verified against the SHA-256 of
 * the served file lands at dest. A source that fails verification is logged and the next source is
 * used. When every source fails, the fallback callback decides the outcome. ValidateArchive
 * refuses a file that is no zip and attaches the manual page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BelvoVex
{
    public class DownloadsTests : TempFolders
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this list holds one test's lines; the tests
        /// pass log.Add as the log callback.
        /// </summary>
        private readonly List<string> log = new List<string>();

        // Puts a package of the given bytes on the site; returns its address.
        private static string Put(PackageSite site, string name, byte[] bytes)
        {
            // PackageSite answers a request with the file of the same name in its Folder, so
            // writing the file here is all it takes to serve it.
            File.WriteAllBytes(Path.Combine(site.Folder, name), bytes);
            return site.Url + name;
        }

        private static byte[] Package()
        {
            byte[] bytes = new byte[300000];
            // The fixed seed makes every call return the same 300000 bytes, so a fresh Package()
            // call gives the expected content.
            new Random(7).NextBytes(bytes);
            return bytes;
        }

        [Fact]
        public async Task EnsurePackageDownloadsAndVerifiesFromLoopback()
        {
            string dest = Path.Combine(Folder(), "base.zip");
            using (PackageSite site = new PackageSite(Folder()))
            {
                string url = Put(site, "base.zip", Package());
                // The expected hash is taken from the served file itself, so a correct download
                // verifies; no progress is passed here.
                string[] got = await Downloader.EnsurePackage(new[] { url }, StandInPackages.Sha256Of(Path.Combine(site.Folder, "base.zip")),
                    dest, "test package", null, log.Add, CancellationToken.None);
                Assert.Equal(new[] { dest }, got);
                Assert.Equal(Package(), File.ReadAllBytes(dest));
            }
        }

        [Fact]
        public async Task AFailingSourceFallsThroughToTheNext()
        {
            string dest = Path.Combine(Folder(), "base.zip");
            using (PackageSite site = new PackageSite(Folder()))
            {
                // The first source serves a shorter, wrong file: were it kept, the second download
                // would resume into it.
                string wrong = Put(site, "wrong.zip", new byte[1000]);
                string right = Put(site, "base.zip", Package());
                // Both sources are checked against base.zip's hash, so wrong.zip fails
                // verification and EnsurePackage moves on to right.
                string[] got = await Downloader.EnsurePackage(new[] { wrong, right }, StandInPackages.Sha256Of(Path.Combine(site.Folder, "base.zip")),
                    dest, "test package", new Progress<Status>(), log.Add, CancellationToken.None);
                Assert.Equal(new[] { dest }, got);
                // A match over all 300000 bytes shows that dest holds only the second source's
                // file.
                Assert.Equal(Package(), File.ReadAllBytes(dest));
                // The failed source is logged with its address and the words failed verification.
                Assert.Contains(log, line => line.Contains(wrong) && line.Contains("failed verification"));
            }
        }

        [Fact]
        public async Task WhenEverySourceFailsTheFallbackDecides()
        {
            string folder = Folder(), dest = Path.Combine(folder, "base.zip"), browser = Path.Combine(folder, "browser.zip");
            // Plain HTTP to another host is refused before any request.
            string[] sources = { "http://downloads.example/base.zip" };
            string hash = new string('0', 64);
            // When every source fails, a fallback that returns a path makes EnsurePackage return
            // that path instead of dest.
            Assert.Equal(new[] { browser }, await Downloader.EnsurePackage(sources, hash, dest, "test package", null, log.Add,
                CancellationToken.None, page => Task.FromResult(browser)));
            // A fallback that returns null ends in a UserFacingException.
            await Assert.ThrowsAsync<UserFacingException>(() => Downloader.EnsurePackage(sources, hash, dest, "test package", null,
                log.Add, CancellationToken.None, page => Task.FromResult<string>(null)));
            // With no fallback given, the result is an empty array and nothing is thrown.
            Assert.Empty(await Downloader.EnsurePackage(sources, hash, dest, "test package", null, log.Add, CancellationToken.None));
        }

        [Fact]
        public void ValidateArchiveRefusesAFileThatIsNoArchive()
        {
            string path = Path.Combine(Folder(), "base.zip");
            // Text such as a sign-in page saved under a zip name is what ValidateArchive must
            // refuse.
            File.WriteAllText(path, "<html>Sign in</html>");
            UserFacingException error = Assert.Throws<UserFacingException>(() => Downloader.ValidateArchive(path, "test package", Config.ManualPageUrl));
            // The exception carries the manual page that was passed in, for the user to be sent
            // there.
            Assert.Equal(Config.ManualPageUrl, error.ManualUrl);
        }
    }
}
