using System;
using System.Globalization;
using System.Linq;

namespace Vigil.Core.Sessions;

public static class SessionRules
{
    /// <summary>
    /// The longest a session may last in total, as ExtendButton's tooltip says.
    /// </summary>
    public static readonly TimeSpan MaxDuration = TimeSpan.FromHours(24);

    /// <summary>
    /// Reads the hours and minutes boxes as whole numbers in the current culture. An empty box
    /// counts as 0, so "2" and "" is two hours.
    /// </summary>
    public static bool TryParseDuration(string? hours, string? minutes, out TimeSpan duration, out string? error)
    {
        duration = TimeSpan.Zero;
        if (!TryParseWhole(hours, out var h) || !TryParseWhole(minutes, out var m))
        {
            error = "Enter whole numbers of hours and minutes.";
            return false;
        }
        if (h < 0 || m < 0)
        {
            error = "Hours and minutes can't be negative.";
            return false;
        }
        var total = TimeSpan.FromMinutes(h * 60L + m);
        if (total == TimeSpan.Zero)
        {
            error = "Enter a duration of at least 1 minute.";
            return false;
        }
        if (total > MaxDuration)
        {
            error = "A session can last at most 24 hours.";
            return false;
        }
        duration = total;
        error = null;
        return true;
    }

    private static bool TryParseWhole(string? text, out int value)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            value = 0;
            return true;
        }
        return int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Accepts what EndTimeBox shows, the culture's short time, and 24-hour "HH:mm".
    /// </summary>
    public static bool TryParseTimeOfDay(string? text, CultureInfo culture, out TimeOnly time)
    {
        time = default;
        return !string.IsNullOrWhiteSpace(text) &&
               TimeOnly.TryParseExact(text.Trim(), new[] { "t", "HH:mm", "H:mm" }, culture, DateTimeStyles.None, out time);
    }

    /// <summary>
    /// The next moment at which the zone's wall clock shows <paramref name="time"/>: today while
    /// that is still ahead, else tomorrow.
    /// </summary>
    public static bool TryResolveEndTime(TimeOnly time, DateTimeOffset now, TimeZoneInfo zone,
                                         out DateTimeOffset end, out string? error)
    {
        end = default;
        var local = TimeZoneInfo.ConvertTime(now, zone).DateTime;
        var wall = local.Date + time.ToTimeSpan();
        if (wall <= local)
        {
            wall = wall.AddDays(1);
        }
        if (zone.IsInvalidTime(wall))
        {
            error = $"The clock skips {time.ToString("t", CultureInfo.CurrentCulture)} that day. Choose another time.";
            return false;
        }
        // A time that the clock passes twice takes its earlier moment, the one with the larger
        // offset.
        var offset = zone.IsAmbiguousTime(wall) ? zone.GetAmbiguousTimeOffsets(wall).Max() : zone.GetUtcOffset(wall);
        end = new DateTimeOffset(wall, offset);
        error = null;
        return true;
    }
}
