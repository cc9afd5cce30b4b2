// Stand-in for TidyPanel's setup program (the installer, a host program this machine lacks): it
// installs nothing and writes its whole command line into setup-ran.txt in the folder that its
// /DIR= argument names, creating that folder.
using System;
using System.IO;
using System.Linq;

internal static class Program
{
    private static int Main(string[] args)
    {
        var dir = args.FirstOrDefault(a => a.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase))?.Substring(5).Trim('"');
        if (string.IsNullOrEmpty(dir))
        {
            Console.Error.WriteLine("No /DIR= given.");
            return 1;
        }
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "setup-ran.txt"), Environment.CommandLine);
        return 0;
    }
}
