// The start: `dotnet run --project example [-- FRAMES] [--with ASSEMBLY ...]`. Loads Jotunn's
// stand-in and every part's assembly from beside this program (and the other mods' stand-ins
// named with --with), starts them, creates the game's singletons and runs the frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int frames = 100;
            var extra = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--with" && i + 1 < args.Length) extra.Add(args[++i]);
                else if (int.TryParse(args[i], out int n)) frames = n;
            }

            string dir = AppContext.BaseDirectory;
            var files = new List<string> { Path.Combine(dir, "Jotunn.dll") };
            files.AddRange(Directory.GetFiles(dir, "*.dll").Where(f => Regex.IsMatch(Path.GetFileName(f), @"^\d{3}_")).OrderBy(f => f));
            files.AddRange(extra.Select(e => Path.Combine(dir, e.EndsWith(".dll") ? e : e + ".dll")));
            List<Assembly> assemblies = files.Select(Assembly.LoadFrom).ToList();

            Host.Start(Directory.GetCurrentDirectory(), assemblies);
            Host.CreateGame();
            Host.RunFrames(frames);
            System.Console.WriteLine($"Ran {frames} frames.");
            return 0;
        }
    }
}
