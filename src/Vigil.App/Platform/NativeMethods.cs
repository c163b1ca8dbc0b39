using System;
using System.Runtime.InteropServices;

namespace Vigil.App.Platform;

/// <summary>
/// The kernel, user and power-management calls of the Windows layer, with the values from the
/// Windows headers.
/// </summary>
internal static class NativeMethods
{
    public const uint EsContinuous = 0x80000000;
    public const uint EsSystemRequired = 0x00000001;
    public const uint EsDisplayRequired = 0x00000002;

    /// <summary>
    /// GUID_SYSTEM_BUTTON_SUBGROUP and GUID_LIDCLOSE_ACTION, whose values 0 to 3 are do nothing,
    /// sleep, hibernate and shut down.
    /// </summary>
    public static readonly Guid SystemButtonSubgroup = new("4f971e89-eebd-4455-a8de-9e59040e7347");
    public static readonly Guid LidCloseAction = new("5ca83367-6e45-459f-a27b-476b1d01c936");

    [StructLayout(LayoutKind.Sequential)]
    public struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyIcon(nint hIcon);

    /// <summary>
    /// The request belongs to the calling thread; 0 means Windows refused it.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern uint SetThreadExecutionState(uint esFlags);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    [DllImport("kernel32.dll")]
    public static extern nint LocalFree(nint hMem);

    // The power calls return ERROR_SUCCESS (0) or an error code; the key argument must be null.
    [DllImport("powrprof.dll")]
    public static extern uint PowerGetActiveScheme(nint userRootPowerKey, out nint activePolicyGuid);

    [DllImport("powrprof.dll")]
    public static extern uint PowerSetActiveScheme(nint userRootPowerKey, ref Guid schemeGuid);

    [DllImport("powrprof.dll")]
    public static extern uint PowerReadACValueIndex(nint rootPowerKey, ref Guid schemeGuid,
        ref Guid subGroupOfPowerSettingsGuid, ref Guid powerSettingGuid, out uint acValueIndex);

    [DllImport("powrprof.dll")]
    public static extern uint PowerReadDCValueIndex(nint rootPowerKey, ref Guid schemeGuid,
        ref Guid subGroupOfPowerSettingsGuid, ref Guid powerSettingGuid, out uint dcValueIndex);

    [DllImport("powrprof.dll")]
    public static extern uint PowerWriteACValueIndex(nint rootPowerKey, ref Guid schemeGuid,
        ref Guid subGroupOfPowerSettingsGuid, ref Guid powerSettingGuid, uint acValueIndex);

    [DllImport("powrprof.dll")]
    public static extern uint PowerWriteDCValueIndex(nint rootPowerKey, ref Guid schemeGuid,
        ref Guid subGroupOfPowerSettingsGuid, ref Guid powerSettingGuid, uint dcValueIndex);
}
