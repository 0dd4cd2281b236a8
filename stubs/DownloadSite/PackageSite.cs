// Stand-in for downloads.example, the package site that Config and ArtPack name, which can't be
// had here: an HTTP server on loopback that serves the files of one folder, and answers a Range
// request with 206 and Content-Range, as Downloader.DownloadFile expects.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BelvoVex
{
    public sealed class PackageSite : IDisposable
    {
        public readonly string Folder, Url;
        private readonly HttpListener listener = new HttpListener();

        public PackageSite(string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            // A free port on loopback, found by letting the system pick one.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(() => Serve());
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string path = Path.Combine(Folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                if (!File.Exists(path)) { response.StatusCode = 404; return; }
                using (FileStream file = File.OpenRead(path))
                {
                    // The downloader only asks for "bytes=N-": the rest of the file from N.
                    string range = context.Request.Headers["Range"];
                    long from = range == null ? 0 : long.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                    if (range != null)
                    {
                        if (from >= file.Length) { response.StatusCode = 416; return; }
                        response.StatusCode = 206;
                        response.AddHeader("Content-Range", "bytes " + from + "-" + (file.Length - 1) + "/" + file.Length);
                    }
                    response.ContentType = "application/octet-stream";
                    response.ContentLength64 = file.Length - from;
                    file.Position = from;
                    file.CopyTo(response.OutputStream);
                }
            }
            // A client that went away, or a request that isn't understood, ends that answer only.
            catch (Exception) { }
            finally { try { response.Close(); } catch (Exception) { } }
        }

        public void Dispose() { listener.Close(); }
    }
}
