using System;
using System.IO;
using BepInEx;

namespace CrimsonLog.Systems;

public static class Logger
{
    // Appends the message, behind the date and time, to <config folder>/CrimsonLog/<folder>/<file>.log.
    public static void Record(string folder, string file, string message)
    {
        var directory = Path.Combine(Paths.ConfigPath, "CrimsonLog", folder);
        Directory.CreateDirectory(directory);
        File.AppendAllText(Path.Combine(directory, file + ".log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}");
    }
}
