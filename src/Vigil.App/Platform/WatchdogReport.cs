using System;
using System.IO;

namespace Vigil.App.Platform;

/// <summary>
/// The watchdog process's message, kept in a file beside the settings until the next start
/// shows it once.
/// </summary>
internal static class WatchdogReport
{
    private static string FilePath => Path.Combine(App.DataFolder, "watchdog-report.txt");

    public static void Write(string text)
    {
        try
        {
            Directory.CreateDirectory(App.DataFolder);
            File.WriteAllText(FilePath, text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The watchdog has no one else to tell; its restore stands all the same.
        }
    }

    /// <summary>
    /// The message waiting to be shown, or null; it is deleted once read.
    /// </summary>
    public static string? TakePending()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }
            var text = File.ReadAllText(FilePath);
            File.Delete(FilePath);
            return text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
