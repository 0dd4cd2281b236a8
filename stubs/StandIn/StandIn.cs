// Stand-in for the outside programs that this project starts but doesn't hold: the game client
// iw4x.exe, zeal-launcher.exe and the DirectX setup. It appends one line, its own file name and its
// arguments (each in brackets), to started.log in its working directory, prints it and exits 0.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BelvoVex
{
    internal static class StandIn
    {
        private static int Main(string[] args)
        {
            string line = Path.GetFileName(Assembly.GetExecutingAssembly().Location) +
                string.Concat(args.Select(argument => " [" + argument + "]"));
            File.AppendAllText("started.log", line + Environment.NewLine);
            Console.WriteLine(line);
            return 0;
        }
    }
}
