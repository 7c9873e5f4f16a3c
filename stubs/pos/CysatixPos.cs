// Stand-in for the CYSATIX POS program, which these machines lack: a console
// program that names its own path and the web version it was shipped with, then exits.
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

internal static class CysatixPos
{
    private static void Main()
    {
        string exe = Assembly.GetExecutingAssembly().Location;
        string versionFile = Path.Combine(Path.GetDirectoryName(exe), "resources", "app", "build", "web", "version.json");
        string version = "unknown";
        if (File.Exists(versionFile))
        {
            Match match = Regex.Match(File.ReadAllText(versionFile), "\"version\"\\s*:\\s*\"([^\"]+)\"");
            if (match.Success) version = match.Groups[1].Value;
        }
        Console.WriteLine("CYSATIX POS stand-in started: " + exe + " (web version " + version + ")");
    }
}
