/*
 * Caches the current process id and main-module path on first use, disposing the Process object
 * once they are read, and exposes the system tick count in milliseconds through kernel32's
 * GetTickCount64.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Vigil.App.Platform;

internal static class CurrentProcess
{
    private static readonly Lazy<(int Id, string? Path)> Info = new(() =>
    {
        using Process process = Process.GetCurrentProcess();
        return (process.Id, process.MainModule?.FileName);
    });

    public static int Id => Info.Value.Id;
    public static string? Path => Info.Value.Path;

    public static long TickCount64 => GetTickCount64();

    [DllImport("kernel32.dll")]
    private static extern long GetTickCount64();
}
