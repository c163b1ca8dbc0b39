/*
 * Repaints a WPF resource dictionary's theme brushes to match the Windows color scheme, and sets a
 * matching dark or light title bar on open windows. Apply chooses the mode in a fixed order: high
 * contrast wins, then an environment override, then the per-user registry setting. It then writes
 * one brush per key, taking system brushes, a fixed dark palette, or the light values captured
 * from the dictionary on the first call. IsDark is static state that Apply sets and ApplyTitleBar
 * reads, so title bars reflect the current mode only after Apply has run.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Vigil.App
{
    // Follows the Windows color scheme: light, dark or high contrast.
    // Dark is green-tinted, not generic gray.
    //
    // The ResourceDictionary passed to Apply provides every key the markup
    // binds; this class only repaints its brush values in place, so
    // already-bound elements update without rebinding.
    internal static class Theme
    {
        /// <summary>
        /// False whenever high contrast is on, even if the user prefers dark apps; it is only as
        /// current as the last Apply call.
        /// </summary>
        public static bool IsDark { get; private set; }

        /// <summary>
        /// Apply looks up every HighContrast key here, so a key added to HighContrast must also be
        /// added here or dark mode throws KeyNotFoundException. The colors are parsed once during
        /// type initialization, and each Apply wraps them in new brushes.
        /// </summary>
        private static readonly Dictionary<string, Color> Dark =
            new Dictionary<string, Color>
            {
                ["WindowBrush"] = C("#0F1412"),
                ["CardBrush"] = C("#16201B"),
                ["CardBorderBrush"] = C("#26372E"),
                ["TextBrush"] = C("#E9EFEC"),
                ["SecondaryTextBrush"] = C("#A7B2AD"),
                ["DisabledTextBrush"] = C("#69746F"),
                ["IdlePillBrush"] = C("#26322C"),
                ["IdlePillTextBrush"] = C("#C9D3CE"),
                ["ActivePillBrush"] = C("#1A7F4F"),
                ["ActivePillTextBrush"] = C("#FFFFFF"),
                ["ErrorBrush"] = C("#FF9A9A"),
                ["ErrorBackgroundBrush"] = C("#3A1D1F"),
                ["InfoBrush"] = C("#A9CBF2"),
                ["InfoBackgroundBrush"] = C("#16243A"),
                ["FocusBrush"] = C("#7BD9A8"),
                ["AccentBrush"] = C("#1A7F4F"),
                ["AccentHoverBrush"] = C("#1C8A55"),
                ["AccentPressedBrush"] = C("#166B42"),
                ["OnAccentBrush"] = C("#FFFFFF"),
                ["ControlBrush"] = C("#212C27"),
                ["ControlHoverBrush"] = C("#29362F"),
                ["ControlPressedBrush"] = C("#314038"),
                ["ControlBorderBrush"] = C("#33443B"),
                ["ControlHoverBorderBrush"] = C("#4D6458"),
                ["InputBrush"] = C("#111916"),
                ["InputBorderBrush"] = C("#3F5248"),
                ["SegmentTrackBrush"] = C("#111916"),
                ["SegmentSelectedBrush"] = C("#26372E"),
                ["SegmentSelectedTextBrush"] = C("#7BD9A8"),
                ["RingBrush"] = C("#3FAE78"),
                ["RingTrackBrush"] = C("#26322C"),
                ["PopupBrush"] = C("#1A2520"),
                ["ItemHoverBrush"] = C("#26322C"),
                ["ItemSelectedBrush"] = C("#1E3A2C"),
                ["ItemSelectedTextBrush"] = C("#E9EFEC"),
                ["ScrollThumbBrush"] = C("#3A4A42"),
            };

        /// <summary>
        /// These keys are the master list: Apply snapshots, loops over and repaints exactly these
        /// keys and no others. The values are factories, so each Apply reads the system brushes at
        /// that moment rather than once at startup.
        /// </summary>
        private static readonly Dictionary<string, Func<Brush>> HighContrast =
            new Dictionary<string, Func<Brush>>
            {
                ["WindowBrush"] = () => SystemColors.WindowBrush,
                ["CardBrush"] = () => SystemColors.WindowBrush,
                ["CardBorderBrush"] = () => SystemColors.WindowTextBrush,
                ["TextBrush"] = () => SystemColors.WindowTextBrush,
                ["SecondaryTextBrush"] = () => SystemColors.WindowTextBrush,
                ["DisabledTextBrush"] = () => SystemColors.GrayTextBrush,
                ["IdlePillBrush"] = () => SystemColors.WindowBrush,
                ["IdlePillTextBrush"] = () => SystemColors.WindowTextBrush,
                ["ActivePillBrush"] = () => SystemColors.HighlightBrush,
                ["ActivePillTextBrush"] = () => SystemColors.HighlightTextBrush,
                ["ErrorBrush"] = () => SystemColors.WindowTextBrush,
                ["ErrorBackgroundBrush"] = () => SystemColors.WindowBrush,
                ["InfoBrush"] = () => SystemColors.WindowTextBrush,
                ["InfoBackgroundBrush"] = () => SystemColors.WindowBrush,
                ["FocusBrush"] = () => SystemColors.HighlightBrush,
                ["AccentBrush"] = () => SystemColors.HighlightBrush,
                ["AccentHoverBrush"] = () => SystemColors.HighlightBrush,
                ["AccentPressedBrush"] = () => SystemColors.HighlightBrush,
                ["OnAccentBrush"] = () => SystemColors.HighlightTextBrush,
                ["ControlBrush"] = () => SystemColors.ControlBrush,
                ["ControlHoverBrush"] = () => SystemColors.ControlBrush,
                ["ControlPressedBrush"] = () => SystemColors.ControlBrush,
                ["ControlBorderBrush"] = () => SystemColors.ControlTextBrush,
                ["ControlHoverBorderBrush"] = () => SystemColors.HighlightBrush,
                ["InputBrush"] = () => SystemColors.WindowBrush,
                ["InputBorderBrush"] = () => SystemColors.WindowTextBrush,
                ["SegmentTrackBrush"] = () => SystemColors.WindowBrush,
                ["SegmentSelectedBrush"] = () => SystemColors.HighlightBrush,
                ["SegmentSelectedTextBrush"] = () => SystemColors.HighlightTextBrush,
                ["RingBrush"] = () => SystemColors.HighlightBrush,
                ["RingTrackBrush"] = () => SystemColors.WindowBrush,
                ["PopupBrush"] = () => SystemColors.WindowBrush,
                ["ItemHoverBrush"] = () => SystemColors.WindowBrush,
                ["ItemSelectedBrush"] = () => SystemColors.HighlightBrush,
                ["ItemSelectedTextBrush"] = () => SystemColors.HighlightTextBrush,
                ["ScrollThumbBrush"] = () => SystemColors.WindowTextBrush,
            };

        // The light palette, captured once from the dictionary's original
        // values on the first Apply so it can be restored later.
        private static Dictionary<string, object> _light;

        /// <summary>
        /// Can be called repeatedly; each call evaluates the mode again from scratch and rewrites
        /// every key.
        /// </summary>
        public static void Apply(ResourceDictionary resources)
        {
            // The snapshot comes from the first dictionary passed; later calls restore these same
            // values in light mode, even if they pass a different dictionary.
            if (_light == null)
            {
                // This runs before any key is overwritten, so it holds the markup's values; taking
                // it after the loop would save dark or system brushes as the light palette.
                _light = HighContrast.Keys.ToDictionary(k => k, k => resources[k]);
            }
            // With high contrast on, && stops at the first operand, so IsDark is false and neither
            // the override nor the registry is read.
            IsDark = !SystemParameters.HighContrast && AppsUseDarkMode();

            foreach (string key in HighContrast.Keys)
            {
                // The branch order mirrors how IsDark was computed: high contrast first, then
                // dark, otherwise the saved light value.
                resources[key] = SystemParameters.HighContrast
                    ? HighContrast[key]()
                    : (IsDark ? Frozen(Dark[key]) : _light[key]);
            }
            // Every open window, dialogs included, gets its title bar updated.
            foreach (Window w in Application.Current.Windows) ApplyTitleBar(w);
        }

        // Dwm title-bar dark mode. Attribute 20, falling back to 19 on older
        // builds. The hwnd must already exist, otherwise nothing is applied.
        public static void ApplyTitleBar(Window window)
        {
            // A window whose handle does not exist yet, for example one that has not been shown,
            // is skipped and needs another call once its handle is created.
            IntPtr handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero) return;
            // Light mode writes 0, so switching back from dark clears the attribute instead of
            // leaving it set.
            int value = IsDark ? 1 : 0;
            // Only a nonzero result from attribute 20 triggers the retry, and the retry's result
            // is ignored; if neither attribute is supported, the title bar stays as it was.
            if (DwmSetWindowAttribute(handle, 20, ref value, sizeof(int)) != 0)
                DwmSetWindowAttribute(handle, 19, ref value, sizeof(int));
        }

        /// <summary>
        /// Returns an HRESULT, where 0 means success.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        // KEEPLIT_THEME: "dark" / "light" forces the mode; anything else
        // (unset, "", "auto") defers to the system setting.
        private static bool AppsUseDarkMode()
        {
            string forced = Environment.GetEnvironmentVariable("KEEPLIT_THEME");
            // The match ignores case, so "DARK" forces dark and "Light" forces light; any other
            // value falls through to the registry.
            if (string.Equals(forced, "dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(forced, "light", StringComparison.OrdinalIgnoreCase))
                return string.Equals(forced, "dark", StringComparison.OrdinalIgnoreCase);
            try
            {
                // A missing key gives null, which the null-conditional turns into false, meaning
                // light. Dark needs the value to read as an int equal to 0; 1, a missing value or
                // a value of another type all mean light.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                    return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
            }
            catch (Exception e) when (e is System.Security.SecurityException
                || e is UnauthorizedAccessException || e is System.IO.IOException)
            {
                // Other exception types are not caught here and propagate out of Apply.
                return false; // unreadable key — stay light
            }
        }

        /// <summary>
        /// Throws on a malformed string; because it runs inside the Dark initializer, one bad entry
        /// would make the type's static initialization fail.
        /// </summary>
        private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

        /// <summary>
        /// Freezing makes the brush unmodifiable, so WPF can skip change tracking for it and use it
        /// from any thread.
        /// </summary>
        private static SolidColorBrush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
