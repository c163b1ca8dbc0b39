namespace Vigil.Core.Power;

public sealed record Safeguards(bool RequireAcPower, bool BatteryCutoffEnabled, int BatteryCutoffPercent);

public sealed record SafeguardVerdict(bool IsAllowed, string? Reason);

public static class PowerSafeguards
{
    /// <summary>
    /// The reason is the phrase after "Can't start right now: ".
    /// </summary>
    public static SafeguardVerdict CheckBeforeStart(Safeguards safeguards, PowerStatus status)
    {
        if (safeguards.RequireAcPower && status.OnBattery)
        {
            return new SafeguardVerdict(false, "the PC is on battery, and sessions only start when it is plugged in.");
        }
        if (CutoffReached(safeguards, status))
        {
            return new SafeguardVerdict(false,
                $"the battery is at {status.BatteryPercent}%, at or below your {safeguards.BatteryCutoffPercent}% cutoff.");
        }
        return new SafeguardVerdict(true, null);
    }

    /// <summary>
    /// The same cutoff refuses a start and ends a running session.
    /// </summary>
    public static bool CutoffReached(Safeguards safeguards, PowerStatus status) =>
        safeguards.BatteryCutoffEnabled && status.OnBattery &&
        status.BatteryPercent is { } percent && percent <= safeguards.BatteryCutoffPercent;
}
