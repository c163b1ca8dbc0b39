using System;
using System.Runtime.InteropServices;

namespace Vigil.App.Tray;

/// <summary>
/// The shell, menu and GDI calls that the tray icon and its renderer make, with the values from
/// the Windows headers.
/// </summary>
internal static class TrayNative
{
    public const int WmNull = 0x0000;
    public const int WmContextMenu = 0x007B;
    /// <summary>
    /// Messages from WM_APP up to 0xBFFF are free for private use.
    /// </summary>
    public const int WmApp = 0x8000;

    // Sent with NOTIFYICON_VERSION_4; WM_USER + 0, + 1 and + 5.
    public const int NinSelect = 0x0400;
    public const int NinKeySelect = 0x0401;
    public const int NinBalloonUserClick = 0x0405;

    /// <summary>
    /// The NIM_ values are the commands passed as dwMessage to Shell_NotifyIcon.
    /// </summary>
    public const int NimAdd = 0x0;
    public const int NimModify = 0x1;
    public const int NimDelete = 0x2;
    public const int NimSetVersion = 0x4;
    public const int NotifyIconVersion4 = 4;

    /// <summary>
    /// The NIF_ flags tell the shell which fields of NotifyIconData to read; other fields are
    /// ignored.
    /// </summary>
    public const int NifMessage = 0x01;
    public const int NifIcon = 0x02;
    public const int NifTip = 0x04;
    public const int NifInfo = 0x10;
    public const int NifShowTip = 0x80;

    /// <summary>
    /// The NIIF_ values pick the balloon's icon, one at a time, in dwInfoFlags.
    /// </summary>
    public const int NiifInfo = 0x1;
    public const int NiifWarning = 0x2;
    public const int NiifError = 0x3;

    /// <summary>
    /// MF_STRING is 0, so a plain text item needs no other flag.
    /// </summary>
    public const int MfString = 0x0000;
    public const int MfSeparator = 0x0800;

    public const int TpmLeftAlign = 0x0000;
    public const int TpmRightButton = 0x0002;
    public const int TpmNoNotify = 0x0080;
    public const int TpmReturnCmd = 0x0100;

    /// <summary>
    /// SM_CXSMICON: the recommended small-icon width, in pixels.
    /// </summary>
    public const int SmCxSmIcon = 49;

    /// <summary>
    /// NOTIFYICONDATAW, with the 128-character tip of Windows 2000 and later.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NotifyIconData
    {
        /// <summary>
        /// The shell reads cbSize to tell which version of the struct it was given, so it must be
        /// the size of this whole layout.
        /// </summary>
        public int cbSize;
        public nint hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public nint hIcon;
        /// <summary>
        /// Field order and inline buffer lengths must match the native struct exactly, or every
        /// later field is read at the wrong offset.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        // A union with uTimeout, which Windows Vista and later ignore.
        public int uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public int dwInfoFlags;
        /// <summary>
        /// guidItem is left empty, so the shell identifies the icon by hWnd and uID.
        /// </summary>
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    /// <summary>
    /// biSize must be 40: nine 4-byte fields plus two 2-byte fields. A negative biHeight makes the
    /// bitmap top-down.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IconInfo
    {
        /// <summary>
        /// The native BOOL is 4 bytes, not 1.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        /// <summary>
        /// CreateIconIndirect copies both bitmaps, so the caller still deletes them with
        /// DeleteObject.
        /// </summary>
        public nint hbmMask;
        public nint hbmColor;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool Shell_NotifyIcon(int dwMessage, ref NotifyIconData lpData);

    [DllImport("user32.dll")]
    public static extern nint CreatePopupMenu();

    /// <summary>
    /// uIDNewItem is pointer-sized because the native parameter is UINT_PTR.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "AppendMenuW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AppendMenu(nint hMenu, int uFlags, nint uIDNewItem, string? lpNewItem);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetMenuDefaultItem(nint hMenu, int uItem, int fByPos);

    /// <summary>
    /// With TPM_RETURNCMD the result is the chosen command's id, or 0.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int TrackPopupMenuEx(nint hMenu, int uFlags, int x, int y, nint hwnd, nint lptpm);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyMenu(nint hMenu);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PostMessage(nint hWnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int nIndex);

    /// <summary>
    /// The same string yields the same id in every process, from 0xC000 to 0xFFFF.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterWindowMessageW")]
    public static extern int RegisterWindowMessage(string lpString);

    /// <summary>
    /// Takes the header alone as the BITMAPINFO: a 32-bit BI_RGB bitmap has no colour table.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint CreateDIBSection(nint hdc, ref BitmapInfoHeader pbmi, int usage, out nint ppvBits, nint hSection, int offset);

    [DllImport("gdi32.dll")]
    public static extern nint CreateBitmap(int nWidth, int nHeight, int nPlanes, int nBitCount, nint lpBits);

    [DllImport("user32.dll")]
    public static extern nint CreateIconIndirect(ref IconInfo piconinfo);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteObject(nint ho);
}
