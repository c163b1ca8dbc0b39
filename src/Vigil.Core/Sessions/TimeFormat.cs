using System;

namespace Vigil.Core.Sessions;

public static class TimeFormat
{
    /// <summary>
    /// In the words of the preset buttons: "15 min", "1 h", "1 h 30 min". A part-minute counts as
    /// a whole one, so 14:37:20 to 15:45 reads "1 h 8 min", as the wall clock does.
    /// </summary>
    public static string Describe(TimeSpan span)
    {
        var minutes = (long)Math.Ceiling(Math.Max(0, span.TotalMinutes));
        var hours = minutes / 60;
        minutes %= 60;
        if (hours == 0)
        {
            return $"{minutes} min";
        }
        return minutes == 0 ? $"{hours} h" : $"{hours} h {minutes} min";
    }

    /// <summary>
    /// As a clock, "1:05:09"; the hours are always shown.
    /// </summary>
    public static string Countdown(TimeSpan span)
    {
        var seconds = (long)Math.Max(0, span.TotalSeconds);
        return $"{seconds / 3600}:{seconds / 60 % 60:00}:{seconds % 60:00}";
    }
}
