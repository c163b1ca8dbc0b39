using Vigil.Core.ClosedLid;
using Vigil.Core.Power;
using Vigil.Core.Sessions;

namespace Vigil.Core.Settings;

/// <summary>
/// What the panel remembers. Immutable, so a change is a copy made with <c>with</c>.
/// </summary>
public sealed record UserSettings
{
    public bool KeepDisplayAwake { get; init; }
    public bool RequireAcPower { get; init; }
    public bool BatteryCutoffEnabled { get; init; }
    public int BatteryCutoffPercent { get; init; } = 20;
    public bool RememberLastDuration { get; init; }
    public SessionMode LastMode { get; init; } = SessionMode.Duration;
    public int LastDurationMinutes { get; init; } = 60;

    /// <summary>
    /// Invariant "HH:mm", or null when no end time was used yet.
    /// </summary>
    public string? LastEndTime { get; init; }

    public bool ClosedLidEnabled { get; init; }
    public bool ClosedLidAllowBattery { get; init; }
    public int ClosedLidBatteryCutoff { get; init; } = ClosedLidPolicy.Default.CutoffPercent;
    public int ClosedLidBatteryMinutes { get; init; } = ClosedLidPolicy.Default.BatteryMinutes;

    public Safeguards ToSafeguards() => new(RequireAcPower, BatteryCutoffEnabled, BatteryCutoffPercent);

    public ClosedLidPolicy ToLidPolicy() => new(ClosedLidAllowBattery, ClosedLidBatteryCutoff, ClosedLidBatteryMinutes);
}
