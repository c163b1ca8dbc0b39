/*
 * Holds what a session was asked to be and how it ended. A plan fixes how the end is found, the
 * options say what stays on, and OperationResult carries success or a readable error back to
 * callers.
 */
using System;

namespace Vigil.Core.Sessions;

public enum SessionMode
{
    Duration,
    Until,
    Indefinite
}

/// <summary>
/// The factories fill only the field that Mode uses. For Duration, EndFrom adds it to the start, so
/// 09:00 plus 90 minutes is 10:30. Until ignores the start.
/// </summary>
public sealed record SessionPlan(SessionMode Mode, TimeSpan? Duration, DateTimeOffset? EndTime)
{
    public static SessionPlan ForDuration(TimeSpan duration) => new(SessionMode.Duration, duration, null);

    public static SessionPlan Until(DateTimeOffset endTime) => new(SessionMode.Until, null, endTime);

    public static SessionPlan Indefinitely() => new(SessionMode.Indefinite, null, null);

    /// <summary>
    /// When a session started at <paramref name="start"/> would end; null for an open-ended plan.
    /// </summary>
    public DateTimeOffset? EndFrom(DateTimeOffset start) => Mode switch
    {
        SessionMode.Duration => start + Duration,
        SessionMode.Until => EndTime,
        _ => null
    };
}

public sealed record SessionOptions(bool KeepDisplayAwake, bool ClosedLid);

public enum SessionEndReason
{
    /// <summary>
    /// Stop raises no end notice for UserStopped; it raises one for each of the other four reasons.
    /// </summary>
    UserStopped,
    EndTimeReached,
    BatteryCutoff,
    Unplugged,
    ClosedLidBatteryLimit
}

public sealed record OperationResult(bool Succeeded, string? Error)
{
    public static OperationResult Ok { get; } = new(true, null);

    public static OperationResult Fail(string error) => new(false, error);
}
