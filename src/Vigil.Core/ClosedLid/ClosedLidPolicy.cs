using System;
using System.Collections.Generic;
using Vigil.Core.Sessions;

namespace Vigil.Core.ClosedLid;

/// <summary>
/// How a closed-lid session may run on battery: not at all, or until the battery reaches
/// <see cref="CutoffPercent"/> or has run for <see cref="BatteryMinutes"/>, whichever comes first.
/// </summary>
public sealed record ClosedLidPolicy(bool AllowBattery, int CutoffPercent, int BatteryMinutes)
{
    /// <summary>
    /// These are the values offered for choice. The record itself doesn't check that its values are
    /// among them.
    /// </summary>
    public static IReadOnlyList<int> CutoffChoices { get; } = new[] { 10, 20, 30, 40, 50 };

    public static IReadOnlyList<int> MinuteChoices { get; } = new[] { 15, 30, 60, 120 };

    /// <summary>
    /// Battery off, with a 30% cutoff and 30 minutes ready in case it is turned on.
    /// </summary>
    public static ClosedLidPolicy Default { get; } = new(false, 30, 30);
}

public static class ClosedLidRules
{
    /// <summary>
    /// The panel promises closed-lid sessions of up to 4 hours.
    /// </summary>
    public static readonly TimeSpan MaxLength = TimeSpan.FromHours(4);

    /// <summary>
    /// Returns null when the plan is acceptable, otherwise the message to show. From 10:00, an end
    /// at 14:00 passes and one at 14:01 fails.
    /// </summary>
    public static string? ValidateLength(SessionPlan plan, DateTimeOffset now)
    {
        if (plan.EndFrom(now) is not { } end)
        {
            return "With the lid closed, a session needs an end within 4 hours. Choose a duration or an end time.";
        }
        return end - now > MaxLength
            ? "With the lid closed, a session can last at most 4 hours. Choose a shorter one."
            : null;
    }
}

public sealed record Disclosure(string Title, string Text, string ConfirmLabel);

public static class ClosedLidDisclosure
{
    /// <summary>
    /// currentSettingText is meant to be the phrase DescribeCurrent returns.
    /// </summary>
    public static Disclosure ForTurningOn(string currentSettingText, ClosedLidPolicy policy) => new(
        "Keep running with the lid closed?",
        "While a session runs, Keeplit sets what closing the lid does to \"Do nothing\", for at most 4 hours, " +
        (policy.AllowBattery ? "plugged in or on battery" : "and only while the PC is plugged in") + ". " +
        "When the session ends, your own setting is put back, and a watchdog puts it back if Keeplit stops responding.\n\n" +
        "Windows now: " + currentSettingText + ".",
        "Turn on");

    /// <summary>
    /// For Default this reads "reaches 30% or after 30 minutes".
    /// </summary>
    public static Disclosure ForAllowingBattery(ClosedLidPolicy policy) => new(
        "Also keep running on battery?",
        "A laptop that stays awake with its lid closed drains its battery, and can get warm in a bag. " +
        $"The session stops when the battery reaches {policy.CutoffPercent}% or after {policy.BatteryMinutes} minutes on battery, " +
        "whichever comes first.",
        "Allow on battery");
}
