using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Win32;

namespace Vigil.App.Platform;

internal enum StartupState
{
    Off,
    OnForAnotherCopy,
    DisabledInWindowsSettings,
    On
}

/// <summary>
/// A shortcut in the user's Startup folder that starts Keeplit in the tray at sign-in.
/// </summary>
internal sealed class StartupShortcut
{
    /// <summary>
    /// The argument the shortcut passes, so that a start at sign-in stays in the tray.
    /// </summary>
    public const string TrayArgument = "--tray";

    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder";

    public string ShortcutPath { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Keeplit.lnk");

    public void Enable()
    {
        var target = CurrentProcess.Path ?? throw new IOException("Windows didn't say where Keeplit runs from.");
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(target);
            link.SetArguments(TrayArgument);
            link.SetWorkingDirectory(Path.GetDirectoryName(target)!);
            link.SetDescription("Keeplit");
            ((IPersistFile)link).Save(ShortcutPath, true);
        }
        finally
        {
            Marshal.FinalReleaseComObject(link);
        }
    }

    public void Disable() => File.Delete(ShortcutPath);

    public StartupState GetState()
    {
        if (!File.Exists(ShortcutPath))
        {
            return StartupState.Off;
        }
        if (!string.Equals(ReadTarget(), CurrentProcess.Path, StringComparison.OrdinalIgnoreCase))
        {
            return StartupState.OnForAnotherCopy;
        }
        // Explorer marks a Startup-folder item that was turned off in Settings with an odd first
        // byte of its value here (03 rather than 02, or 07 rather than 06).
        using var key = Registry.CurrentUser.OpenSubKey(ApprovedKey);
        return key?.GetValue(Path.GetFileName(ShortcutPath)) is byte[] { Length: > 0 } approved && (approved[0] & 1) != 0
            ? StartupState.DisabledInWindowsSettings
            : StartupState.On;
    }

    private string? ReadTarget()
    {
        var link = (IShellLinkW)new ShellLink();
        try
        {
            // STGM_READ is 0.
            ((IPersistFile)link).Load(ShortcutPath, 0);
            var path = new StringBuilder(1024);
            link.GetPath(path, path.Capacity, IntPtr.Zero, 0);
            return path.ToString();
        }
        catch (COMException)
        {
            // A link that can't be read doesn't point at this copy.
            return null;
        }
        finally
        {
            Marshal.FinalReleaseComObject(link);
        }
    }

    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    /// <summary>
    /// IShellLinkW in its vtable order; only the methods used here have their real parameter
    /// types.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription(IntPtr pszName, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory(IntPtr pszDir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments(IntPtr pszArgs, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation(IntPtr pszIconPath, int cch, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
        void Resolve(IntPtr hwnd, int fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }
}
