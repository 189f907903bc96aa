using System;
using System.IO;

namespace BrasaZo;

/// <summary>
/// Where the viewer keeps its settings and logs: BrasaZo under the user's local application data
/// folder. The folder is read on every call, so a changed environment is followed.
/// </summary>
internal static class StandaloneAppPaths
{
    internal static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "BrasaZo");

    internal static string LogsDirectory => Path.Combine(Root, "Logs");

    internal static string SettingsDirectory => Path.Combine(Root, "Settings");

    internal static void EnsureDirectories()
    {
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(SettingsDirectory);
    }

    internal static string LogPath(string file) => Path.Combine(LogsDirectory, file);

    internal static string SettingsPath(string file) => Path.Combine(SettingsDirectory, file);
}
