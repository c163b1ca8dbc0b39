/*
 * Models the power supply as a source plus a battery percent that may be missing, and words it for
 * display. Callers read OnBattery rather than comparing Source themselves.
 */
namespace Vigil.Core.Power;

public enum PowerSource
{
    Unknown,
    PluggedIn,
    OnBattery
}

public sealed record PowerStatus(PowerSource Source, bool HasBattery, int? BatteryPercent)
{
    /// <summary>
    /// Unknown counts as not on battery, so neither the plugged-in requirement nor any battery
    /// cutoff acts on it.
    /// </summary>
    public bool OnBattery => Source == PowerSource.OnBattery;

    /// <summary>
    /// The phrase after "Power: ".
    /// </summary>
    public string Describe() => Source switch
    {
        PowerSource.PluggedIn => HasBattery && BatteryPercent is { } charged ? $"plugged in, battery {charged}%" : "plugged in",
        PowerSource.OnBattery => BatteryPercent is { } left ? $"on battery, {left}%" : "on battery",
        _ => "unknown"
    };
}

public interface IPowerStatusProvider
{
    PowerStatus GetStatus();
}
