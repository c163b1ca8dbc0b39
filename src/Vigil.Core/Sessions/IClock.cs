using System;

namespace Vigil.Core.Sessions;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}

/// <summary>
/// The real clock, which the App hands in; tests hand in one they can move.
/// </summary>
public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
