/*
 * Tests the pure rules beneath the controller: reading the duration and time boxes, resolving an
 * end time in a zone with daylight saving, both time formats, the power safeguards, saving and
 * loading settings, and the closed-lid length limit. None of these tests uses Rig. Each builds its
 * inputs directly, and the settings tests use a fresh temporary folder.
 */
using System;
using System.Globalization;
using System.IO;
using Vigil.Core.ClosedLid;
using Vigil.Core.Power;
using Vigil.Core.Sessions;
using Vigil.Core.Settings;

namespace Vigil.Core.Tests;

public class SessionRulesTests
{
    [Fact]
    public void DurationAddsHoursAndMinutesAndTakesAnEmptyBoxAsZero()
    {
        // "1" and "30" give 1 × 60 + 30 = 90 minutes.
        Assert.True(SessionRules.TryParseDuration("1", "30", out var both, out _));
        Assert.Equal(TimeSpan.FromMinutes(90), both);
        // The empty hours box reads as 0, so only the 45 minutes remain, and success sets error to
        // null.
        Assert.True(SessionRules.TryParseDuration("", "45", out var minutesOnly, out var error));
        Assert.Equal(TimeSpan.FromMinutes(45), minutesOnly);
        Assert.Null(error);
    }

    /// <summary>
    /// Each row reaches a refusal in TryParseDuration. Both empty, or both "0", total zero. "two"
    /// and "1.5" fail integer parsing. -1 fails the sign check. 24 h 1 min is 1441 minutes, over
    /// MaxDuration.
    /// </summary>
    [Theory]
    [InlineData("", "")]
    [InlineData("0", "0")]
    [InlineData("two", "0")]
    [InlineData("1.5", "0")]
    [InlineData("-1", "30")]
    [InlineData("24", "1")]
    public void DurationRefusesEmptyWrongNegativeAndOverADay(string hours, string minutes)
    {
        // Only checks that some message is given, not which one.
        Assert.False(SessionRules.TryParseDuration(hours, minutes, out _, out var error));
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public void TimeOfDayTakesTheCulturesShortTimeAnd24Hours()
    {
        var us = CultureInfo.GetCultureInfo("en-US");
        // 17:30 is formatted with en-US "t", the culture's short time, which is the first format
        // the parser tries.
        Assert.True(SessionRules.TryParseTimeOfDay(new TimeOnly(17, 30).ToString("t", us), us, out var shown));
        Assert.True(SessionRules.TryParseTimeOfDay("17:30", us, out var plain));
        Assert.Equal(new TimeOnly(17, 30), shown);
        Assert.Equal(shown, plain);
        // Text that matches none of the three formats fails.
        Assert.False(SessionRules.TryParseTimeOfDay("soon", us, out _));
    }

    // Central European rules: clocks go forward at 02:00 on the last Sunday of March and back
    // at 03:00 on the last Sunday of October.
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.CreateCustomTimeZone("Test", TimeSpan.FromHours(1), "Test", "Test", "Test",
        new[]
        {
            TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(new DateTime(2000, 1, 1), new DateTime(2099, 12, 31), TimeSpan.FromHours(1),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 5, DayOfWeek.Sunday),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 3, 0, 0), 10, 5, DayOfWeek.Sunday))
        });

    [Fact]
    public void EndTimeIsTodayWhileAheadElseTomorrow()
    {
        // 10:00 local on 10 March (UTC+1).
        var now = new DateTimeOffset(2026, 3, 10, 9, 0, 0, TimeSpan.Zero);
        // Now is 10:00 local, and 17:30 is still ahead that day, so the end stays on the same date
        // with the +1 offset.
        Assert.True(SessionRules.TryResolveEndTime(new TimeOnly(17, 30), now, Zone, out var later, out _));
        Assert.Equal(new DateTimeOffset(2026, 3, 10, 17, 30, 0, TimeSpan.FromHours(1)), later);
        // 10:00 equals the local time now; the wall <= local check rolls it to the next day, so an
        // equal time is not taken as still ahead.
        Assert.True(SessionRules.TryResolveEndTime(new TimeOnly(10, 0), now, Zone, out var rolled, out _));
        Assert.Equal(new DateTimeOffset(2026, 3, 11, 10, 0, 0, TimeSpan.FromHours(1)), rolled);
    }

    [Fact]
    public void EndTimeRefusesASkippedTimeAndTakesTheEarlierOfTwo()
    {
        // 29 March 2026 skips 02:00-03:00; 25 October 2026 passes 02:30 twice.
        var beforeSpring = new DateTimeOffset(2026, 3, 28, 12, 0, 0, TimeSpan.Zero);
        // The next 02:30 falls inside the hour the clock skips, so IsInvalidTime stops the resolve
        // with a message.
        Assert.False(SessionRules.TryResolveEndTime(new TimeOnly(2, 30), beforeSpring, Zone, out _, out var error));
        Assert.NotNull(error);
        var beforeAutumn = new DateTimeOffset(2026, 10, 24, 12, 0, 0, TimeSpan.Zero);
        // 02:30 occurs twice, at +2 and then at +1. Taking the larger offset gives the earlier
        // instant.
        Assert.True(SessionRules.TryResolveEndTime(new TimeOnly(2, 30), beforeAutumn, Zone, out var end, out _));
        Assert.Equal(TimeSpan.FromHours(2), end.Offset);
    }

    [Fact]
    public void TimesReadAsThePresetsAndAsAClock()
    {
        // 90 minutes splits into 1 hour and 30 left over; exactly 60 drops the minutes part.
        Assert.Equal("15 min", TimeFormat.Describe(TimeSpan.FromMinutes(15)));
        Assert.Equal("1 h", TimeFormat.Describe(TimeSpan.FromHours(1)));
        Assert.Equal("1 h 30 min", TimeFormat.Describe(TimeSpan.FromMinutes(90)));
        // 1:05:09 is 3909 seconds: 3909 / 3600 = 1, 3909 / 60 % 60 = 5, and 3909 % 60 = 9.
        Assert.Equal("1:05:09", TimeFormat.Countdown(new TimeSpan(1, 5, 9)));
    }
}

public class PowerSafeguardsTests
{
    [Fact]
    public void PluggedInOnlyRefusesOnBattery()
    {
        // With the plugged-in requirement on, battery power refuses even at 90%.
        var verdict = PowerSafeguards.CheckBeforeStart(new Safeguards(true, false, 20), new PowerStatus(PowerSource.OnBattery, true, 90));
        Assert.False(verdict.IsAllowed);
        Assert.Contains("battery", verdict.Reason);
        // Plugged in at 10% passes because the cutoff is off.
        Assert.True(PowerSafeguards.CheckBeforeStart(new Safeguards(true, false, 20), new PowerStatus(PowerSource.PluggedIn, true, 10)).IsAllowed);
    }

    [Fact]
    public void CutoffRefusesAtOrBelowItsPercentOnBatteryOnly()
    {
        var cutoff = new Safeguards(false, true, 20);
        // The comparison is <=, so exactly 20% is refused and 21% is allowed.
        Assert.False(PowerSafeguards.CheckBeforeStart(cutoff, new PowerStatus(PowerSource.OnBattery, true, 20)).IsAllowed);
        Assert.True(PowerSafeguards.CheckBeforeStart(cutoff, new PowerStatus(PowerSource.OnBattery, true, 21)).IsAllowed);
        // CutoffReached needs OnBattery, so 5% while plugged in passes.
        Assert.True(PowerSafeguards.CheckBeforeStart(cutoff, new PowerStatus(PowerSource.PluggedIn, true, 5)).IsAllowed);
    }

    [Fact]
    public void StatusReadsAfterPower()
    {
        // A battery with a known percent gives the longer plugged-in wording.
        Assert.Equal("plugged in, battery 80%", new PowerStatus(PowerSource.PluggedIn, true, 80).Describe());
        Assert.Equal("on battery, 45%", new PowerStatus(PowerSource.OnBattery, true, 45).Describe());
    }
}

public class SettingsServiceTests
{
    [Fact]
    public void SettingsSurviveAReload()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("vigil-").FullName, "settings.json");
        // Load keeps 40 only if ClosedLidPolicy.CutoffChoices lists it; otherwise the default
        // would come back on reload.
        var error = new SettingsService(path).Update(s => s with
        {
            KeepDisplayAwake = true,
            LastMode = SessionMode.Until,
            LastEndTime = "17:30",
            ClosedLidBatteryCutoff = 40
        });
        Assert.Null(error);
        var reloaded = new SettingsService(path).Current;
        Assert.True(reloaded.KeepDisplayAwake);
        Assert.Equal(SessionMode.Until, reloaded.LastMode);
        Assert.Equal("17:30", reloaded.LastEndTime);
        Assert.Equal(40, reloaded.ClosedLidBatteryCutoff);
    }

    /// <summary>
    /// The first row fails JSON parsing. The second parses, but Load swaps any lid value that is
    /// not in its choices for the policy default.
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("{ \"ClosedLidBatteryCutoff\": 33, \"ClosedLidBatteryMinutes\": 7 }")]
    public void ACorruptFileOrLidValuesOffTheListGiveTheDefaults(string text)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("vigil-").FullName, "settings.json");
        File.WriteAllText(path, text);
        var loaded = new SettingsService(path).Current;
        // Equality with a fresh UserSettings holds because Load's substitutes and the record's
        // initial values both come from ClosedLidPolicy.Default.
        Assert.Equal(new UserSettings(), loaded);
        Assert.Contains(loaded.ClosedLidBatteryCutoff, ClosedLidPolicy.CutoffChoices);
        Assert.Contains(loaded.ClosedLidBatteryMinutes, ClosedLidPolicy.MinuteChoices);
    }

    [Fact]
    public void AFailedWriteKeepsTheChangeAndSaysSo()
    {
        // A file where the settings folder should be makes the write fail.
        var blocker = Path.Combine(Directory.CreateTempSubdirectory("vigil-").FullName, "blocker");
        // Because blocker is a file, the constructor's read fails and loads defaults. Update's
        // CreateDirectory then throws IOException, which is caught and returned as the message.
        File.WriteAllText(blocker, string.Empty);
        var service = new SettingsService(Path.Combine(blocker, "settings.json"));
        Assert.NotNull(service.Update(s => s with { RequireAcPower = true }));
        Assert.True(service.Current.RequireAcPower);
    }
}

public class ClosedLidRulesTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 10, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void PlansUpToFourHoursPass()
    {
        // Exactly four hours passes, and so does an end three hours ahead.
        Assert.Null(ClosedLidRules.ValidateLength(SessionPlan.ForDuration(TimeSpan.FromHours(4)), Now));
        Assert.Null(ClosedLidRules.ValidateLength(SessionPlan.Until(Now.AddHours(3)), Now));
    }

    [Fact]
    public void LongerAndOpenEndedPlansAreRefused()
    {
        // 241 minutes is one over the four hours allowed by the test above. An indefinite plan has
        // no end, so it is refused.
        Assert.NotNull(ClosedLidRules.ValidateLength(SessionPlan.ForDuration(TimeSpan.FromMinutes(241)), Now));
        Assert.NotNull(ClosedLidRules.ValidateLength(SessionPlan.Until(Now.AddHours(5)), Now));
        Assert.NotNull(ClosedLidRules.ValidateLength(SessionPlan.Indefinitely(), Now));
    }
}
