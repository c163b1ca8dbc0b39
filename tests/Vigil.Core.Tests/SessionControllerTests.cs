/*
 * These tests drive the session controller through a Rig that exposes a settable clock, fake power
 * status, keep-awake request, lid settings, recovery journal, watchdog and a list of notices. Each
 * test disposes its rig through using, starts a session with a plan and options, moves
 * Clock.UtcNow and then calls Tick or CheckPowerNow, because the controller only acts on time and
 * power when called. Assertions then read Current, the keep-awake state, the lid actions per power
 * source and the notices. The second class checks the journal's handling of a malformed file and
 * the heartbeat monitor's timing.
 */
using System;
using System.IO;
using Vigil.Core.ClosedLid;
using Vigil.Core.Power;
using Vigil.Core.Sessions;

namespace Vigil.Core.Tests;

public class SessionControllerTests
{
    /// <summary>
    /// The second option flag turns on closed-lid mode, and the first keeps the display awake, as
    /// Current.KeepDisplayAwake and KeepAwake.Held show; Plain leaves both off.
    /// </summary>
    private static readonly SessionOptions Plain = new(false, false);
    private static readonly SessionOptions ClosedLid = new(false, true);

    [Fact]
    public void ATimedSessionStartsAndEndsAtItsTime()
    {
        using var rig = new Rig();
        var changes = 0;
        rig.Controller.Changed += (_, _) => changes++;
        var started = rig.Clock.UtcNow;

        Assert.True(rig.Controller.Start(SessionPlan.ForDuration(TimeSpan.FromMinutes(30)), Plain).Succeeded);
        Assert.Equal(started.AddMinutes(30), rig.Controller.Current.EndsAt);
        // Held is false here because a request is held without the display flag; the later null
        // means no request is held at all.
        Assert.False(rig.KeepAwake.Held);

        // One minute before the end, a Tick must leave the session running and raise no change.
        rig.Clock.UtcNow = started.AddMinutes(29);
        rig.Controller.Tick();
        Assert.True(rig.Controller.Current.IsActive);
        Assert.Equal(TimeSpan.FromMinutes(1), rig.Controller.Current.RemainingAt(rig.Clock.UtcNow));

        rig.Clock.UtcNow = started.AddMinutes(30);
        rig.Controller.Tick();
        Assert.False(rig.Controller.Current.IsActive);
        Assert.Null(rig.KeepAwake.Held);
        // Exactly two change events are expected, one for the start and one for the timed end.
        Assert.Equal(2, changes);
        // A plain start adds no notice, so the single notice is the Info one for reaching the end
        // time.
        Assert.Equal(NoticeLevel.Info, Assert.Single(rig.Notices).Level);
    }

    [Fact]
    public void ASessionUntilATimeEndsThere()
    {
        using var rig = new Rig();
        var end = rig.Clock.UtcNow.AddHours(2);
        rig.Controller.Start(SessionPlan.Until(end), Plain);
        Assert.Equal(end, rig.Controller.Current.EndsAt);
        rig.Clock.UtcNow = end;
        rig.Controller.Tick();
        Assert.False(rig.Controller.Current.IsActive);
    }

    [Fact]
    public void AnOpenEndedSessionRunsUntilStoppedAndCantBeExtended()
    {
        using var rig = new Rig();
        rig.Controller.Start(SessionPlan.Indefinitely(), new SessionOptions(true, false));
        // Three days on, the session is still running because an open-ended plan has no end time.
        rig.Clock.UtcNow = rig.Clock.UtcNow.AddDays(3);
        rig.Controller.Tick();
        Assert.True(rig.Controller.Current.IsActive);
        Assert.True(rig.KeepAwake.Held);
        Assert.False(rig.Controller.CanExtend);

        rig.Controller.Stop(SessionEndReason.UserStopped);
        Assert.False(rig.Controller.Current.IsActive);
        Assert.Null(rig.KeepAwake.Held);
        // Stopping by user request adds no notice, unlike a timed end.
        Assert.Empty(rig.Notices);
    }

    [Fact]
    public void ASecondStartIsRefusedAndTold()
    {
        using var rig = new Rig();
        rig.Controller.Start(SessionPlan.Indefinitely(), Plain);
        Assert.False(rig.Controller.Start(SessionPlan.Indefinitely(), Plain).Succeeded);
        // The refused second start must leave one Error notice.
        Assert.Equal(NoticeLevel.Error, Assert.Single(rig.Notices).Level);
    }

    [Fact]
    public void ExtendAddsAQuarterHourUpToADay()
    {
        using var rig = new Rig();
        // 23.5 hours plus two quarter-hour extensions reach exactly 24 hours from now, since the
        // clock never moves in this test, so a third extension is refused with an error naming the
        // limit.
        rig.Controller.Start(SessionPlan.ForDuration(TimeSpan.FromHours(23.5)), Plain);
        Assert.True(rig.Controller.Extend().Succeeded);
        Assert.True(rig.Controller.Extend().Succeeded);
        Assert.Equal(rig.Clock.UtcNow.AddHours(24), rig.Controller.Current.EndsAt);
        Assert.False(rig.Controller.CanExtend);
        var refused = rig.Controller.Extend();
        Assert.False(refused.Succeeded);
        Assert.Contains("24 hours", refused.Error);
    }

    [Fact]
    public void TheDisplayOptionChangesARunningRequest()
    {
        using var rig = new Rig();
        rig.Controller.Start(SessionPlan.Indefinitely(), Plain);
        rig.Controller.SetKeepDisplayAwake(true);
        Assert.True(rig.KeepAwake.Held);
        Assert.True(rig.Controller.Current.KeepDisplayAwake);

        // With the request refused, turning the display flag off must leave Current unchanged and
        // report an Error.
        rig.KeepAwake.Refuse = true;
        rig.Controller.SetKeepDisplayAwake(false);
        Assert.True(rig.Controller.Current.KeepDisplayAwake);
        Assert.Equal(NoticeLevel.Error, Assert.Single(rig.Notices).Level);
    }

    [Fact]
    public void TheBatteryCutoffRefusesAStartAndEndsARunningSession()
    {
        using var rig = new Rig(s => s with { BatteryCutoffEnabled = true, BatteryCutoffPercent = 20 });
        // The cutoff is 20 percent, so 15 percent on battery blocks the start, 21 allows it, and a
        // drop to exactly 20 ends the session at the next power check with a Warning.
        rig.Power.Status = new PowerStatus(PowerSource.OnBattery, true, 15);
        Assert.False(rig.Controller.Start(SessionPlan.Indefinitely(), Plain).Succeeded);

        rig.Power.Status = new PowerStatus(PowerSource.OnBattery, true, 21);
        rig.Controller.Start(SessionPlan.Indefinitely(), Plain);
        rig.Power.Status = rig.Power.Status with { BatteryPercent = 20 };
        rig.Controller.CheckPowerNow();
        Assert.False(rig.Controller.Current.IsActive);
        Assert.Equal(NoticeLevel.Warning, rig.Notices[^1].Level);
    }

    [Fact]
    public void AClosedLidSessionSetsAndPutsBackTheLidActionThroughTheJournal()
    {
        using var rig = new Rig();
        // Closed-lid mode changes only the plugged-in lid action to DoNothing and leaves the
        // battery action as it was. The journal keeps the prior Sleep and Hibernate actions so
        // they can be put back, and the watchdog is armed.
        Assert.True(rig.Controller.Start(SessionPlan.ForDuration(TimeSpan.FromHours(1)), ClosedLid).Succeeded);
        Assert.Equal(LidCloseAction.DoNothing, rig.Lid.Actions[PowerSource.PluggedIn]);
        Assert.Equal(LidCloseAction.Hibernate, rig.Lid.Actions[PowerSource.OnBattery]);
        Assert.Equal(new LidRecoveryRecord(4242, LidCloseAction.Sleep, LidCloseAction.Hibernate), rig.Journal.Load());
        Assert.True(rig.Watchdog.Armed);

        // Stopping puts the Sleep action back, clears the journal and disarms the watchdog.
        rig.Controller.Stop(SessionEndReason.UserStopped);
        Assert.Equal(LidCloseAction.Sleep, rig.Lid.Actions[PowerSource.PluggedIn]);
        Assert.Null(rig.Journal.Load());
        Assert.False(rig.Watchdog.Armed);
    }

    [Fact]
    public void ClosedLidRefusesALongPlanAndExtendsOnlyToFourHours()
    {
        using var rig = new Rig();
        // An open-ended plan is refused in closed-lid mode before any lid setting changes.
        Assert.False(rig.Controller.Start(SessionPlan.Indefinitely(), ClosedLid).Succeeded);
        Assert.Equal(LidCloseAction.Sleep, rig.Lid.Actions[PowerSource.PluggedIn]);

        // 225 minutes is 3 hours 45, so one extension reaches the 4-hour limit and the next is
        // refused.
        rig.Controller.Start(SessionPlan.ForDuration(TimeSpan.FromMinutes(225)), ClosedLid);
        Assert.True(rig.Controller.Extend().Succeeded);
        Assert.Contains("4 hours", rig.Controller.Extend().Error);
    }

    [Fact]
    public void UnpluggingEndsAPluggedInOnlyClosedLidSession()
    {
        using var rig = new Rig();
        rig.Controller.Start(SessionPlan.ForDuration(TimeSpan.FromHours(1)), ClosedLid);
        // With this rig's default settings, switching to battery ends a closed-lid session at the
        // next Tick and restores the lid action.
        rig.Power.Status = new PowerStatus(PowerSource.OnBattery, true, 90);
        rig.Controller.Tick();
        Assert.False(rig.Controller.Current.IsActive);
        Assert.Equal(LidCloseAction.Sleep, rig.Lid.Actions[PowerSource.PluggedIn]);
        Assert.Contains("unplugged", rig.Notices[^1].Text);
    }

    [Fact]
    public void AClosedLidSessionOnBatteryStopsAfterItsMinutes()
    {
        // Battery use is allowed for 15 minutes. The 90 percent level stays above the cutoff of
        // 10, so only the minute limit ends the session.
        using var rig = new Rig(s => s with { ClosedLidAllowBattery = true, ClosedLidBatteryCutoff = 10, ClosedLidBatteryMinutes = 15 });
        rig.Controller.Start(SessionPlan.ForDuration(TimeSpan.FromHours(2)), ClosedLid);
        Assert.Equal(LidCloseAction.DoNothing, rig.Lid.Actions[PowerSource.OnBattery]);
        rig.Power.Status = new PowerStatus(PowerSource.OnBattery, true, 90);
        // This Tick records the switch to battery, so 14 minutes later the session still runs and
        // at 15 it ends and battery goes back to Hibernate.
        rig.Controller.Tick();
        rig.Clock.UtcNow = rig.Clock.UtcNow.AddMinutes(14);
        rig.Controller.Tick();
        Assert.True(rig.Controller.Current.IsActive);

        rig.Clock.UtcNow = rig.Clock.UtcNow.AddMinutes(1);
        rig.Controller.Tick();
        Assert.False(rig.Controller.Current.IsActive);
        Assert.Equal(LidCloseAction.Hibernate, rig.Lid.Actions[PowerSource.OnBattery]);
    }

    [Fact]
    public void ARefusedKeepAwakeRequestUndoesTheLidChange()
    {
        using var rig = new Rig();
        // A refused keep-awake request must roll back the lid change and the journal entry, and
        // the notice text equals the returned error.
        rig.KeepAwake.Refuse = true;
        var result = rig.Controller.Start(SessionPlan.ForDuration(TimeSpan.FromHours(1)), ClosedLid);
        Assert.False(result.Succeeded);
        Assert.False(rig.Controller.Current.IsActive);
        Assert.Equal(LidCloseAction.Sleep, rig.Lid.Actions[PowerSource.PluggedIn]);
        Assert.Null(rig.Journal.Load());
        Assert.Equal(result.Error, Assert.Single(rig.Notices).Text);
    }

    [Fact]
    public void AFailedRestoreKeepsTheRecordAndTheWatchdogAndIsTold()
    {
        using var rig = new Rig();
        rig.Controller.Start(SessionPlan.ForDuration(TimeSpan.FromHours(1)), ClosedLid);
        // When the lid write fails on stop, the session still ends, but the journal record and
        // armed watchdog stay so the prior actions can be restored later.
        rig.Lid.FailWrites = true;
        rig.Controller.Stop(SessionEndReason.UserStopped);
        Assert.False(rig.Controller.Current.IsActive);
        Assert.NotNull(rig.Journal.Load());
        Assert.True(rig.Watchdog.Armed);
        Assert.Equal(NoticeLevel.Error, Assert.Single(rig.Notices).Level);
    }
}

/// <summary>
/// Covers the recovery pieces apart from a running session.
/// </summary>
public class LidRecoveryTests
{
    [Fact]
    public void AnUnreadableJournalThrowsInvalidData()
    {
        using var rig = new Rig();
        // Malformed JSON in the journal's file must surface as InvalidDataException rather than a
        // null record.
        File.WriteAllText(Path.Combine(rig.Folder, "lid.json"), "{ broken");
        Assert.Throws<InvalidDataException>(() => rig.Journal.Load());
    }

    [Fact]
    public void TheHeartbeatMonitorSuspectsOnlyALongSilence()
    {
        // A monitor that has never been beaten is not suspect at 125 seconds. After a beat at 125,
        // 150 is not suspect and 155 is, with 30 seconds of silence measured from that beat.
        var monitor = new HeartbeatMonitor(TimeSpan.FromSeconds(100));
        Assert.False(monitor.IsSuspect(TimeSpan.FromSeconds(125)));
        monitor.Beat(TimeSpan.FromSeconds(125));
        Assert.False(monitor.IsSuspect(TimeSpan.FromSeconds(150)));
        Assert.True(monitor.IsSuspect(TimeSpan.FromSeconds(155)));
        Assert.Equal(TimeSpan.FromSeconds(30), monitor.SilenceAt(TimeSpan.FromSeconds(155)));
    }
}
