/*
 * Draws the tray icon with WPF and turns it into a Win32 icon handle. Render draws a disc, green
 * when active and grey when idle, with either an open eye and pupil or a closed lid curve,
 * rasterizes it at 96 dpi and returns top-down BGRA bytes. CreateHIcon copies those bytes into a
 * 32-bit DIB section, pairs it with a 1-bit mask bitmap and builds the icon with
 * CreateIconIndirect. The caller owns the returned handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Vigil.App.Tray;

internal static class IconRenderer
{
    /// <summary>
    /// Frozen brushes are immutable, which lets every render share them.
    /// </summary>
    private static readonly Brush IdleFill = Frozen(Color.FromRgb(0x5F, 0x66, 0x70));
    private static readonly Brush ActiveFill = Frozen(Color.FromRgb(0x0E, 0x7A, 0x43));
    private static readonly Brush Pupil = Frozen(Color.FromRgb(0x08, 0x3B, 0x22));

    public static byte[] Render(int size, bool active)
    {
        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            double s = size;
            // Maps unit coordinates in 0–1 to pixels; e.g. at size 16, P(0.17, 0.5) becomes (2.72,
            // 8).
            Point P(double x, double y) => new(x * s, y * s);
            // Stroke width is 3% of the size, but at least 0.5; it only insets the plate, e.g.
            // size 16 gives 0.5 and a radius of 7.5.
            double strokeWidth = Math.Max(0.5, s * 0.03);

            double plateRadius = s / 2 - strokeWidth;
            dc.DrawEllipse(active ? ActiveFill : IdleFill, null,
                new Point(s / 2, s / 2), plateRadius, plateRadius);

            if (active)
            {
                var eye = new StreamGeometry();
                using (StreamGeometryContext g = eye.Open())
                {
                    g.BeginFigure(P(0.17, 0.5), isFilled: true, isClosed: true);
                    // Two Béziers run from the left corner to the right over the top and back
                    // under the bottom, filled and not stroked, which forms the almond eye.
                    g.BezierTo(P(0.36, 0.22), P(0.64, 0.22), P(0.83, 0.5), isStroked: false, isSmoothJoin: true);
                    g.BezierTo(P(0.64, 0.78), P(0.36, 0.78), P(0.17, 0.5), isStroked: false, isSmoothJoin: true);
                }
                dc.DrawGeometry(Brushes.White, null, eye);
                double pupil = s * 0.12;
                dc.DrawEllipse(Pupil, null, new Point(s * 0.5, s * 0.5), pupil, pupil);
            }
            else
            {
                // The pen is 9% of the size but at least 1.5 px, e.g. 2.88 px at size 32.
                var pen = new Pen(Brushes.White, Math.Max(1.5, s * 0.09))
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                };
                var closedLid = new StreamGeometry();
                using (StreamGeometryContext g = closedLid.Open())
                {
                    g.BeginFigure(P(0.22, 0.45), isFilled: false, isClosed: false);
                    g.BezierTo(P(0.38, 0.66), P(0.62, 0.66), P(0.78, 0.45), isStroked: true, isSmoothJoin: true);
                }
                dc.DrawGeometry(null, pen, closedLid);
                // The three lashes are drawn only at 24 px and larger.
                if (size >= 24)
                {
                    dc.DrawLine(pen, P(0.36, 0.6), P(0.31, 0.72));
                    dc.DrawLine(pen, P(0.50, 0.635), P(0.50, 0.76));
                    dc.DrawLine(pen, P(0.64, 0.6), P(0.69, 0.72));
                }
            }
        }

        var target = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        // Converts the premultiplied Pbgra32 render to straight-alpha Bgra32 before the bytes are
        // copied out.
        var converted = new FormatConvertedBitmap(target, PixelFormats.Bgra32, null, 0);
        // Four bytes per pixel with a stride of size * 4, e.g. 1024 bytes at size 16.
        var pixels = new byte[size * size * 4];
        converted.CopyPixels(pixels, size * 4, 0);
        return pixels;
    }

    public static nint CreateHIcon(int size, bool active)
    {
        byte[] pixels = Render(size, active);

        var header = new TrayNative.BitmapInfoHeader
        {
            biSize = Marshal.SizeOf<TrayNative.BitmapInfoHeader>(),
            biWidth = size,
            biHeight = -size,
            biPlanes = 1,
            biBitCount = 32,
        };
        nint color = TrayNative.CreateDIBSection(
            IntPtr.Zero, ref header, 0, out nint bits, IntPtr.Zero, 0);
        // IconInfo needs a mask bitmap alongside the color bitmap.
        nint mask = TrayNative.CreateBitmap(size, size, 1, 1, IntPtr.Zero);
        try
        {
            // Checked inside the try so that the finally block still deletes whichever bitmap was
            // created.
            if (color == IntPtr.Zero || mask == IntPtr.Zero)
            {
                throw new InvalidOperationException("Windows couldn't create the tray icon bitmap.");
            }
            Marshal.Copy(pixels, 0, bits, pixels.Length);
            var info = new TrayNative.IconInfo { fIcon = true, hbmColor = color, hbmMask = mask };
            nint icon = TrayNative.CreateIconIndirect(ref info);
            if (icon == IntPtr.Zero)
            {
                throw new InvalidOperationException("Windows couldn't create the tray icon.");
            }
            return icon;
        }
        finally
        {
            // CreateIconIndirect copies the bitmaps into the icon, so both can be deleted even
            // when the icon is returned.
            TrayNative.DeleteObject(color);
            TrayNative.DeleteObject(mask);
        }
    }

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
