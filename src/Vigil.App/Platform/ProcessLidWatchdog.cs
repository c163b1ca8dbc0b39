/*
 * Keeps a lid-close setting from staying changed if the Keeplit process dies or hangs. Arm starts
 * a second copy of the executable with the watchdog switch and the owner pid. Both sides open two
 * named events built from that pid: a manual-reset Stop and an auto-reset Alive heartbeat. The
 * owner sets Alive through Heartbeat, and Disarm sets Stop and then waits for the child. Run is
 * the watchdog loop: an owner exit leads to a restore from the journal; Stop makes it return 0;
 * beats feed a HeartbeatMonitor; prolonged silence followed by a grace period leads to restoring,
 * killing the owner and writing a report. NoLidWatchdog is an ILidWatchdog whose Arm and Disarm do
 * nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Vigil.Core.ClosedLid;

namespace Vigil.App.Platform;

internal sealed class NoLidWatchdog : ILidWatchdog
{
    public static NoLidWatchdog Instance { get; } = new();

    public void Arm()
    {
    }

    public void Disarm()
    {
    }
}

/// <summary>
/// Runs a separate watchdog process that restores the lid-close setting recorded for the Keeplit
/// process that armed it. Acting on an exit or a heartbeat timeout prevents an abnormal exit from
/// leaving Windows sleep disabled.
/// </summary>
internal sealed class ProcessLidWatchdog : ILidWatchdog, IDisposable
{
    public const string Argument = "--lid-watchdog";
    private readonly string _executablePath;
    /// <summary>
    /// Captured once in the constructor; the event names and the child's argument both come from
    /// it, which is how a child finds its owner's events.
    /// </summary>
    private readonly int _ownerPid;
    /// <summary>
    /// Stop is manual-reset, so once set it stays set for the child until Arm resets it; Alive is
    /// auto-reset, so each Set is consumed by exactly one wait and counts as one beat.
    /// </summary>
    private EventWaitHandle? _stop;
    private EventWaitHandle? _alive;
    private Process? _process;

    public ProcessLidWatchdog(string executablePath)
    {
        _executablePath = executablePath;
        _ownerPid = CurrentProcess.Id;
    }

    /// <summary>
    /// The pid suffix gives each Keeplit process its own pair of events, e.g. owner 4120 uses
    /// ...Stop.4120 and ...Alive.4120, and "Local\" keeps them within the session.
    /// </summary>
    public static string StopEventName(int ownerPid) =>
        $@"Local\Keeplit.LidWatchdog.Stop.{ownerPid}";

    public static string AliveEventName(int ownerPid) =>
        $@"Local\Keeplit.LidWatchdog.Alive.{ownerPid}";

    /// <summary>
    /// Does nothing before the first Arm, because _alive is still null until then.
    /// </summary>
    public void Heartbeat() => _alive?.Set();

    public void Arm()
    {
        // A child that is still running is left alone, so repeated Arm calls never start a second
        // watchdog.
        if (_process is { HasExited: false })
        {
            return;
        }
        // The events are created on the first Arm and reused by every later Arm until Dispose.
        _stop ??= new EventWaitHandle(false, EventResetMode.ManualReset, StopEventName(_ownerPid));
        _alive ??= new EventWaitHandle(false, EventResetMode.AutoReset, AliveEventName(_ownerPid));
        // Disarm leaves Stop set; without this reset, a newly started child would see Stop at once
        // and exit with 0.
        _stop.Reset();
        // A watchdog that exited on its own leaves its Process object, and with it a handle.
        _process?.Dispose();
        // If the start fails, _process stays null and Arm returns quietly, so the next Arm tries
        // again.
        try
        {
            // Starts the executable directly with arguments such as "--lid-watchdog 4120".
            _process = Process.Start(new ProcessStartInfo(
                _executablePath,
                $"{Argument} {_ownerPid}")
            {
                UseShellExecute = false,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _process = null;
        }
    }

    public void Disarm()
    {
        // The watchdog exits on its own once it sees Stop. Waiting for that keeps a following Arm
        // from resetting Stop under a watchdog still starting, which would leave two watchdogs
        // sharing the auto-reset heartbeat, so that one sees silence and kills this process.
        _stop?.Set();
        // Waits without a timeout, so Disarm blocks until the child has noticed Stop and exited.
        _process?.WaitForExit();
        _process?.Dispose();
        _process = null;
    }

    /// <summary>
    /// Disarm runs first so that Stop is set and the child has exited before the events are closed.
    /// </summary>
    public void Dispose()
    {
        Disarm();
        _stop?.Dispose();
        _alive?.Dispose();
    }

    /// <summary>
    /// Time since boot in milliseconds, which moves forward regardless of wall-clock changes; it is
    /// used for every heartbeat timestamp.
    /// </summary>
    private static TimeSpan Now => TimeSpan.FromMilliseconds(CurrentProcess.TickCount64);

    public static int Run(
        int ownerPid,
        ClosedLidGuard guard,
        ILidRecoveryJournal journal)
    {
        using var stop = new EventWaitHandle(
            false,
            EventResetMode.ManualReset,
            StopEventName(ownerPid));
        using var alive = new EventWaitHandle(
            false,
            EventResetMode.AutoReset,
            AliveEventName(ownerPid));
        Process owner;
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, so an owner
            // that is already gone goes straight to a restore.
            owner = Process.GetProcessById(ownerPid);
        }
        catch (ArgumentException)
        {
            return RestoreWithRetries(ownerPid, guard, journal);
        }
        using Process identityOwner = owner;
        // Wraps the owner's process handle, which becomes signaled when the process exits, so
        // WaitAny can watch the exit alongside the two events; ownsHandle false leaves closing the
        // handle to the Process object.
        using var ownerExited = new ManualResetEvent(false)
        {
            SafeWaitHandle = new SafeWaitHandle(owner.Handle, ownsHandle: false),
        };
        var monitor = new HeartbeatMonitor(Now);
        while (true)
        {
            // WaitAny reports the lowest signaled index, so an exit outranks Stop and Stop
            // outranks a beat; a 5-second timeout returns WaitHandle.WaitTimeout, which matches
            // none of 0–2.
            int signal = WaitHandle.WaitAny(
                new WaitHandle[] { ownerExited, stop, alive },
                TimeSpan.FromSeconds(5));
            if (signal == 0)
            {
                return RestoreWithRetries(ownerPid, guard, journal);
            }
            if (signal == 1)
            {
                return 0;
            }
            if (signal == 2)
            {
                monitor.Beat(Now);
                continue;
            }
            // Only timeouts reach this point, and the monitor judges from the time of the last
            // beat whether the silence has lasted too long.
            if (!monitor.IsSuspect(Now))
            {
                continue;
            }

            // One more wait for HeartbeatMonitor.Grace lets a late beat, a Stop or an exit clear
            // the suspicion before anything is killed.
            int grace = WaitHandle.WaitAny(
                new WaitHandle[] { ownerExited, stop, alive },
                HeartbeatMonitor.Grace);
            if (grace == 2)
            {
                monitor.Beat(Now);
                continue;
            }
            if (grace == 1)
            {
                return 0;
            }
            if (grace == 0)
            {
                return RestoreWithRetries(ownerPid, guard, journal);
            }
            // The grace wait timed out: the owner is still running, has not set Stop and has not
            // beaten, so it is treated as frozen.
            return HandleFrozenOwner(
                identityOwner,
                ownerPid,
                guard,
                journal,
                monitor.SilenceAt(Now));
        }
    }

    private static int HandleFrozenOwner(
        Process owner,
        int ownerPid,
        ClosedLidGuard guard,
        ILidRecoveryJournal journal,
        TimeSpan silence)
    {
        // The restore runs before the kill, so the setting comes back even if the kill fails.
        bool restored = RestoreWithRetries(ownerPid, guard, journal) == 0;
        bool closed = false;
        try
        {
            owner.Kill();
            // closed is false if the owner is still running after 5 seconds.
            closed = owner.WaitForExit(5000);
        }
        catch (Exception ex) when (ex is InvalidOperationException or
            System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // If Kill or the wait throws, for example because the owner exited in the meantime,
            // the current exit state decides the result.
            closed = owner.HasExited;
        }
        // Drops the fractional part, e.g. 47.9 s of silence becomes "47 seconds".
        string seconds = (int)silence.TotalSeconds + " seconds";
        string restoreMessage = restored
            ? "The watchdog put your lid-close setting back"
            : "The watchdog couldn't put your lid-close setting back; Keeplit will retry now";
        string closeMessage = closed
            ? " and closed the frozen Keeplit so your PC can sleep normally again."
            : ", but couldn't close the frozen Keeplit. Restart your PC if it doesn't sleep.";
        WatchdogReport.Write(
            "Keeplit stopped responding for " + seconds +
            " during a closed-lid session. " +
            restoreMessage + closeMessage);
        // Exit code 0 only when both the restore and the close worked.
        return restored && closed ? 0 : 1;
    }

    private static int RestoreWithRetries(
        int ownerPid,
        ClosedLidGuard guard,
        ILidRecoveryJournal journal)
    {
        // Makes up to 10 attempts and sleeps 1 s after each failed one, so a complete failure
        // returns 1 after about 10 s; a success returns at once.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            if (RestoreIfOwned(ownerPid, guard, journal) == 0)
            {
                return 0;
            }
            Thread.Sleep(1000);
        }
        return 1;
    }

    private static int RestoreIfOwned(
        int ownerPid,
        ClosedLidGuard guard,
        ILidRecoveryJournal journal)
    {
        try
        {
            LidRecoveryRecord? record = journal.Load();
            // A missing record (null) or a record owned by another pid means there is nothing for
            // this owner to undo, and that counts as success.
            if (record?.OwnerProcessId != ownerPid)
            {
                return 0;
            }
        }
        catch (InvalidDataException)
        {
            // An unreadable journal counts as a failure, so RestoreWithRetries tries again.
            return 1;
        }

        // Only reached when the record belongs to this owner; the guard's result decides 0 or 1.
        return guard.Restore().Succeeded
            ? 0
            : 1;
    }
}
