using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Vigil.Core.ClosedLid;
using Vigil.Core.Power;
using Vigil.Core.Sessions;

namespace Vigil.App.Platform;

/// <summary>
/// The keep-awake request over SetThreadExecutionState. Call it on the UI thread: Windows ties
/// the request to the thread that made it.
/// </summary>
internal sealed class ThreadExecutionStateRequest : IKeepAwakeRequest
{
    public bool Request(bool keepDisplayAwake)
    {
        // The display flag is added only on request. Without it, the screen may still turn off
        // while the system stays awake.
        var flags = NativeMethods.EsContinuous | NativeMethods.EsSystemRequired |
                    (keepDisplayAwake ? NativeMethods.EsDisplayRequired : 0);
        return NativeMethods.SetThreadExecutionState(flags) != 0;
    }

    /// <summary>
    /// Continuous alone clears this thread's earlier system and display requests.
    /// </summary>
    public void Release() => NativeMethods.SetThreadExecutionState(NativeMethods.EsContinuous);
}

internal sealed class SystemPowerStatusProvider : IPowerStatusProvider
{
    public PowerStatus GetStatus()
    {
        if (!NativeMethods.GetSystemPowerStatus(out var status))
        {
            // A failed query reports an unknown source, no battery and no percent.
            return new PowerStatus(PowerSource.Unknown, false, null);
        }
        // ACLineStatus 255 (unknown) and any other value map to Unknown.
        var source = status.ACLineStatus switch
        {
            0 => PowerSource.OnBattery,
            1 => PowerSource.PluggedIn,
            _ => PowerSource.Unknown
        };
        // BatteryFlag 128 is "no system battery" and 255 "unknown"; a percent of 255 is unknown.
        var hasBattery = status.BatteryFlag != 255 && (status.BatteryFlag & 128) == 0;
        // Apart from 255, the percent runs from 0 to 100.
        int? percent = status.BatteryLifePercent == 255 ? null : status.BatteryLifePercent;
        return new PowerStatus(source, hasBattery, percent);
    }
}

/// <summary>
/// The lid-close action of the active power scheme. A write is applied by setting the scheme
/// active again.
/// </summary>
internal sealed class PowerSchemeLidSetting : ILidCloseSetting
{
    public LidCloseAction Read(PowerSource source)
    {
        var scheme = ActiveScheme();
        var subgroup = NativeMethods.SystemButtonSubgroup;
        var setting = NativeMethods.LidCloseAction;
        uint value;
        // Only OnBattery reads the DC value. PluggedIn and Unknown both read the AC value.
        Check(source == PowerSource.OnBattery
            ? NativeMethods.PowerReadDCValueIndex(0, ref scheme, ref subgroup, ref setting, out value)
            : NativeMethods.PowerReadACValueIndex(0, ref scheme, ref subgroup, ref setting, out value));
        // The index is cast without a range check, so values outside 0 to 3 pass through
        // unchanged.
        return (LidCloseAction)value;
    }

    public void Write(PowerSource source, LidCloseAction action)
    {
        var scheme = ActiveScheme();
        var subgroup = NativeMethods.SystemButtonSubgroup;
        var setting = NativeMethods.LidCloseAction;
        Check(source == PowerSource.OnBattery
            ? NativeMethods.PowerWriteDCValueIndex(0, ref scheme, ref subgroup, ref setting, (uint)action)
            : NativeMethods.PowerWriteACValueIndex(0, ref scheme, ref subgroup, ref setting, (uint)action));
        // Without re-applying the scheme, the written value would not take effect.
        Check(NativeMethods.PowerSetActiveScheme(0, ref scheme));
    }

    private static Guid ActiveScheme()
    {
        Check(NativeMethods.PowerGetActiveScheme(0, out var pointer));
        try
        {
            return Marshal.PtrToStructure<Guid>(pointer);
        }
        finally
        {
            // The GUID is copied before the memory is freed, and it is freed even if the copy
            // throws.
            NativeMethods.LocalFree(pointer);
        }
    }

    private static void Check(uint error)
    {
        if (error != 0)
        {
            // The error code becomes a Win32Exception that carries the matching system message.
            throw new Win32Exception((int)error);
        }
    }
}
