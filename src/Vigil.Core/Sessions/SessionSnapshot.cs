using System;

namespace Vigil.Core.Sessions;

public sealed record SessionSnapshot(
    bool IsActive,
    SessionMode Mode,
    DateTimeOffset? StartedAt,
    DateTimeOffset? EndsAt,
    bool KeepDisplayAwake,
    bool ClosedLid)
{
    public static SessionSnapshot Inactive { get; } = new(false, SessionMode.Duration, null, null, false, false);

    /// <summary>
    /// Null without an active session that has an end; zero, never negative, once the end has
    /// passed and the next tick has yet to stop the session.
    /// </summary>
    public TimeSpan? RemainingAt(DateTimeOffset now) =>
        IsActive && EndsAt is { } end ? (end > now ? end - now : TimeSpan.Zero) : null;
}
