using System;
using System.Collections.Generic;
using System.IO;

namespace BelvoVex
{
    // Gives a test new empty folders under the system's temp folder, and removes them afterwards.
    public abstract class TempFolders : IDisposable
    {
        private readonly List<string> folders = new List<string>();

        protected string Folder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "belvovex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            folders.Add(folder);
            return folder;
        }

        // A file that another process writes, once it is there.
        protected static string ReadWhenThere(string path)
        {
            for (int i = 0; i < 300 && !File.Exists(path); i++) System.Threading.Thread.Sleep(100);
            return File.ReadAllText(path);
        }

        public void Dispose()
        {
            foreach (string folder in folders)
                try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
