/*
 * Shows the Keeplit icon in the notification area and turns its shell callbacks into events. A
 * hidden zero-size HwndSource receives the callback message, and both icons are rendered once at
 * small-icon size. NewData builds each Shell_NotifyIcon structure from the current icon and
 * tooltip fields, so those fields are updated before a modify is sent. The context menu is built
 * each time it opens from the _menuState callback. The icon is added again whenever Explorer
 * reports TaskbarCreated.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Vigil.App.Platform;

namespace Vigil.App.Tray;

/// <summary>
/// The system tray icon. Reacts to selection (summary panel), the context menu, and clicks on
/// its notifications (open the main window).
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// A private message id in the WM_APP range; the shell sends it to the hidden window for every
    /// icon event.
    /// </summary>
    private const int CallbackMessage = TrayNative.WmApp + 1;
    private const int IconId = 1;
    private const int CmdOpen = 1;
    private const int CmdToggle = 2;
    private const int CmdQuit = 3;

    private readonly Func<(bool Active, string StartText)> _menuState;
    private readonly HwndSource _window;
    private readonly int _taskbarCreatedMessage;
    private readonly nint _idleIcon;
    private readonly nint _activeIcon;
    private nint _currentIcon;
    private string _tooltip = "Keeplit - inactive";
    /// <summary>
    /// The last notification and when it was shown, kept for suppressing repeats within
    /// DuplicateWindow.
    /// </summary>
    private string? _lastNotificationKey;
    private DateTime _lastNotificationAt;
    private static readonly TimeSpan DuplicateWindow = TimeSpan.FromSeconds(30);
    private bool _disposed;

    public TrayIcon(Func<(bool Active, string StartText)> menuState)
    {
        _menuState = menuState;

        // The system small-icon width sets the render size for both icons.
        int size = TrayNative.GetSystemMetrics(TrayNative.SmCxSmIcon);
        _idleIcon = IconRenderer.CreateHIcon(size, active: false);
        _activeIcon = IconRenderer.CreateHIcon(size, active: true);
        _currentIcon = _idleIcon;

        _window = new HwndSource(new HwndSourceParameters("Keeplit tray") { WindowStyle = 0, Width = 0, Height = 0 });
        _window.AddHook(WndProc);
        // Every process gets the same id for this name; 0 means registration failed, which WndProc
        // guards against.
        _taskbarCreatedMessage = TrayNative.RegisterWindowMessage("TaskbarCreated");

        AddIcon();
    }

    public event Action? OpenRequested;
    public event Action? TogglePanelRequested;
    public event Action? ToggleRequested;
    public event Action? QuitRequested;

    public void Update(bool active, string tooltip)
    {
        // Cut to 127 characters so the text and its terminator fit the 128-character tooltip
        // buffer.
        tooltip = tooltip.Length > 127 ? tooltip.Substring(0, 127) : tooltip;
        nint icon = active ? _activeIcon : _idleIcon;
        // Skips the shell call when neither the icon nor the tooltip changed.
        if (icon == _currentIcon && tooltip == _tooltip)
        {
            return;
        }
        _currentIcon = icon;
        _tooltip = tooltip;
        TrayNative.NotifyIconData data = NewData(TrayNative.NifIcon | TrayNative.NifTip | TrayNative.NifShowTip);
        TrayNative.Shell_NotifyIcon(TrayNative.NimModify, ref data);
    }

    public void Notify(
        string title,
        string text,
        NotifyKind kind = NotifyKind.Info)
    {
        string key = title + "\n" + text;
        DateTime now = DateTime.UtcNow;
        // Identical title and text within 30 s are dropped, e.g. repeats at 0 s and 20 s show
        // once, and one at 31 s shows again.
        if (key == _lastNotificationKey && now - _lastNotificationAt < DuplicateWindow)
        {
            return;
        }
        _lastNotificationKey = key;
        _lastNotificationAt = now;
        TrayNative.NotifyIconData data = NewData(TrayNative.NifInfo);
        // The 63- and 255-character cuts fit the 64- and 256-character title and text buffers.
        data.szInfoTitle = title.Length > 63 ? title.Substring(0, 63) : title;
        data.szInfo = text.Length > 255 ? text.Substring(0, 255) : text;
        data.dwInfoFlags = kind switch
        {
            NotifyKind.Warning => TrayNative.NiifWarning,
            NotifyKind.Error => TrayNative.NiifError,
            _ => TrayNative.NiifInfo,
        };
        TrayNative.Shell_NotifyIcon(TrayNative.NimModify, ref data);
    }

    private void AddIcon()
    {
        TrayNative.NotifyIconData data = NewData(TrayNative.NifMessage | TrayNative.NifIcon | TrayNative.NifTip | TrayNative.NifShowTip);
        TrayNative.Shell_NotifyIcon(TrayNative.NimAdd, ref data);
        // Version 4 sets the callback layout WndProc reads: the event in the low word of lParam
        // and the anchor point in wParam.
        data.uVersion = TrayNative.NotifyIconVersion4;
        TrayNative.Shell_NotifyIcon(TrayNative.NimSetVersion, ref data);
    }

    /// <summary>
    /// Builds each structure from the current fields, so every modify resends the present icon and
    /// tooltip, with empty balloon strings.
    /// </summary>
    private TrayNative.NotifyIconData NewData(int flags) => new()
    {
        cbSize = Marshal.SizeOf<TrayNative.NotifyIconData>(),
        hWnd = _window.Handle,
        uID = IconId,
        uFlags = flags,
        uCallbackMessage = CallbackMessage,
        hIcon = _currentIcon,
        szTip = _tooltip,
        szInfo = string.Empty,
        szInfoTitle = string.Empty,
    };

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Explorer sends TaskbarCreated after it restarts, and the icon has to be added again; the
        // check for 0 keeps a failed registration from matching WM_NULL, such as the one ShowMenu
        // posts.
        if (msg == _taskbarCreatedMessage && _taskbarCreatedMessage != 0)
        {
            AddIcon();
            return IntPtr.Zero;
        }
        if (msg != CallbackMessage)
        {
            return IntPtr.Zero;
        }
        handled = true;
        int notification = (int)((long)lParam & 0xFFFF);
        switch (notification)
        {
            case TrayNative.NinSelect:
            case TrayNative.NinKeySelect:
                TogglePanelRequested?.Invoke();
                break;
            case TrayNative.WmContextMenu:
                // x is in the low word and y in the high word; the short casts keep negative
                // coordinates on screens left of or above the primary, e.g. 0xFFF6 becomes -10.
                long point = (long)wParam;
                ShowMenu((short)(point & 0xFFFF), (short)((point >> 16) & 0xFFFF));
                break;
            case TrayNative.NinBalloonUserClick:
                OpenRequested?.Invoke();
                break;
        }
        return IntPtr.Zero;
    }

    private void ShowMenu(int x, int y)
    {
        (bool active, string startText) = _menuState();
        nint menu = TrayNative.CreatePopupMenu();
        if (menu == IntPtr.Zero)
        {
            return;
        }
        int command;
        try
        {
            TrayNative.AppendMenu(menu, TrayNative.MfString, CmdOpen, "&Open Keeplit");
            TrayNative.AppendMenu(menu, TrayNative.MfString, CmdToggle, active ? "S&top session" : startText);
            TrayNative.AppendMenu(menu, TrayNative.MfSeparator, 0, null);
            TrayNative.AppendMenu(menu, TrayNative.MfString, CmdQuit, "&Quit Keeplit");
            TrayNative.SetMenuDefaultItem(menu, CmdOpen, 0);
            // Bringing the window to the front before tracking, and posting WM_NULL afterwards,
            // lets the menu close when the user clicks elsewhere.
            TrayNative.SetForegroundWindow(_window.Handle);
            // TpmReturnCmd returns the chosen id, or 0 when the menu is dismissed, in place of
            // sending WM_COMMAND.
            command = TrayNative.TrackPopupMenuEx(
                menu,
                TrayNative.TpmLeftAlign | TrayNative.TpmRightButton | TrayNative.TpmNoNotify | TrayNative.TpmReturnCmd,
                x, y, _window.Handle, IntPtr.Zero);
            TrayNative.PostMessage(_window.Handle, TrayNative.WmNull, IntPtr.Zero, IntPtr.Zero);
        }
        finally
        {
            // The menu is destroyed before any event runs; a command of 0 matches no case and does
            // nothing.
            TrayNative.DestroyMenu(menu);
        }
        switch (command)
        {
            case CmdOpen:
                OpenRequested?.Invoke();
                break;
            case CmdToggle:
                ToggleRequested?.Invoke();
                break;
            case CmdQuit:
                QuitRequested?.Invoke();
                break;
        }
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing after the first.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Removal only needs the window handle and icon id that NewData fills in.
        TrayNative.NotifyIconData data = NewData(0);
        TrayNative.Shell_NotifyIcon(TrayNative.NimDelete, ref data);
        _window.Dispose();
        NativeMethods.DestroyIcon(_idleIcon);
        NativeMethods.DestroyIcon(_activeIcon);
    }
}
