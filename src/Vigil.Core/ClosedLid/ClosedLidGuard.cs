using System;
using System.ComponentModel;
using System.IO;
using Vigil.Core.Power;
using Vigil.Core.Sessions;

namespace Vigil.Core.ClosedLid;

/// <summary>
/// Sets the lid-close action to do nothing for a closed-lid session and puts the user's own
/// actions back afterwards. The journal holds those actions first, so that the watchdog or the
/// next start can put them back if this process dies.
/// </summary>
public sealed class ClosedLidGuard
{
    private readonly ILidCloseSetting _setting;
    private readonly ILidRecoveryJournal _journal;
    private readonly ILidWatchdog _watchdog;
    private readonly int _processId;

    public ClosedLidGuard(ILidCloseSetting setting, ILidRecoveryJournal journal, ILidWatchdog watchdog, int processId)
    {
        _setting = setting;
        _journal = journal;
        _watchdog = watchdog;
        _processId = processId;
    }

    /// <summary>
    /// The phrase after "Windows now: ".
    /// </summary>
    public string DescribeCurrent()
    {
        try
        {
            var pluggedIn = Describe(_setting.Read(PowerSource.PluggedIn));
            var onBattery = Describe(_setting.Read(PowerSource.OnBattery));
            return pluggedIn == onBattery
                ? $"closing the lid {pluggedIn}, plugged in or on battery"
                : $"closing the lid {pluggedIn} when plugged in and {onBattery} on battery";
        }
        catch (Win32Exception)
        {
            return "Windows didn't say what closing the lid does";
        }
    }

    private static string Describe(LidCloseAction action) => action switch
    {
        LidCloseAction.DoNothing => "does nothing",
        LidCloseAction.Sleep => "sleeps",
        LidCloseAction.Hibernate => "hibernates",
        LidCloseAction.ShutDown => "shuts down",
        _ => "does something Keeplit doesn't know"
    };

    public OperationResult Engage(bool allowBattery)
    {
        // A record that a failed restore left behind still holds the user's own actions. It is
        // put back first, so that "do nothing" is never recorded as theirs.
        var leftOver = Restore();
        if (!leftOver.Succeeded)
        {
            return leftOver;
        }
        try
        {
            _journal.Save(new LidRecoveryRecord(_processId,
                _setting.Read(PowerSource.PluggedIn), _setting.Read(PowerSource.OnBattery)));
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException)
        {
            return OperationResult.Fail("Couldn't note your lid-close setting, so it was left alone: " + ex.Message);
        }
        try
        {
            _setting.Write(PowerSource.PluggedIn, LidCloseAction.DoNothing);
            if (allowBattery)
            {
                _setting.Write(PowerSource.OnBattery, LidCloseAction.DoNothing);
            }
        }
        catch (Win32Exception ex)
        {
            var undone = Restore();
            return OperationResult.Fail("Couldn't change what closing the lid does: " + ex.Message +
                                        (undone.Succeeded ? string.Empty : " " + undone.Error));
        }
        _watchdog.Arm();
        return OperationResult.Ok;
    }

    /// <summary>
    /// Puts the recorded actions back; with no record there is nothing to do. On failure the
    /// record and the watchdog stay, so that either can still put them back.
    /// </summary>
    public OperationResult Restore()
    {
        try
        {
            if (_journal.Load() is not { } record)
            {
                return OperationResult.Ok;
            }
            _setting.Write(PowerSource.PluggedIn, record.PluggedIn);
            _setting.Write(PowerSource.OnBattery, record.OnBattery);
            _journal.Clear();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return OperationResult.Fail("Couldn't put your lid-close setting back: " + ex.Message);
        }
        _watchdog.Disarm();
        return OperationResult.Ok;
    }
}
