using System;
using Vigil.Core.ClosedLid;
using Vigil.Core.Power;
using Vigil.Core.Settings;

namespace Vigil.Core.Sessions;

/// <summary>
/// Asks Windows to keep the system awake, and the display too when asked. A new request replaces
/// the one before.
/// </summary>
public interface IKeepAwakeRequest
{
    /// <returns>False when Windows refuses.</returns>
    bool Request(bool keepDisplayAwake);

    void Release();
}

public enum NoticeLevel
{
    Info,
    Warning,
    Error
}

/// <summary>
/// Something the user should hear of that no click of theirs answers: a refused start, a session
/// that ended by itself, a lid setting that couldn't be put back.
/// </summary>
public sealed record SessionNotice(string Text, NoticeLevel Level);

/// <summary>
/// Runs one session at a time: the keep-awake request, the closed-lid guard, and the ends that
/// the clock and the power supply bring.
/// </summary>
public sealed class SessionController
{
    private static readonly TimeSpan ExtendStep = TimeSpan.FromMinutes(15);

    private readonly IClock _clock;
    private readonly SettingsService _settings;
    private readonly IPowerStatusProvider _power;
    private readonly IKeepAwakeRequest _keepAwake;
    private readonly ClosedLidGuard _lid;
    private ClosedLidPolicy _lidPolicy = ClosedLidPolicy.Default;
    private DateTimeOffset? _onBatterySince;

    public SessionController(IClock clock, SettingsService settings, IPowerStatusProvider power,
                             IKeepAwakeRequest keepAwake, ClosedLidGuard lid)
    {
        _clock = clock;
        _settings = settings;
        _power = power;
        _keepAwake = keepAwake;
        _lid = lid;
    }

    /// <summary>
    /// Raised after every change of <see cref="Current"/>.
    /// </summary>
    public event EventHandler? Changed;

    public event EventHandler<SessionNotice>? Notice;

    public SessionSnapshot Current { get; private set; } = SessionSnapshot.Inactive;

    public bool CanExtend => ExtendRefusal() == null;

    public OperationResult Start(SessionPlan plan, SessionOptions options)
    {
        var result = TryStart(plan, options);
        if (!result.Succeeded)
        {
            Raise(result.Error!, NoticeLevel.Error);
        }
        return result;
    }

    private OperationResult TryStart(SessionPlan plan, SessionOptions options)
    {
        if (Current.IsActive)
        {
            return OperationResult.Fail("A session is already running.");
        }
        var now = _clock.UtcNow;
        var verdict = PowerSafeguards.CheckBeforeStart(_settings.Current.ToSafeguards(), _power.GetStatus());
        if (!verdict.IsAllowed)
        {
            return OperationResult.Fail("Can't start right now: " + verdict.Reason);
        }
        if (options.ClosedLid)
        {
            if (ClosedLidRules.ValidateLength(plan, now) is { } complaint)
            {
                return OperationResult.Fail(complaint);
            }
            // The lid settings are locked while a session runs, so the policy read now holds
            // until it ends.
            _lidPolicy = _settings.Current.ToLidPolicy();
            var engaged = _lid.Engage(_lidPolicy.AllowBattery);
            if (!engaged.Succeeded)
            {
                return engaged;
            }
        }
        if (!_keepAwake.Request(options.KeepDisplayAwake))
        {
            var undone = options.ClosedLid ? _lid.Restore() : OperationResult.Ok;
            return OperationResult.Fail("Windows refused to keep the PC awake." +
                                        (undone.Succeeded ? string.Empty : " " + undone.Error));
        }
        _onBatterySince = null;
        Current = new SessionSnapshot(true, plan.Mode, now, plan.EndFrom(now), options.KeepDisplayAwake, options.ClosedLid);
        Changed?.Invoke(this, EventArgs.Empty);
        return OperationResult.Ok;
    }

    public OperationResult Extend()
    {
        if (ExtendRefusal() is { } refusal)
        {
            return OperationResult.Fail(refusal);
        }
        Current = Current with { EndsAt = Current.EndsAt + ExtendStep };
        Changed?.Invoke(this, EventArgs.Empty);
        return OperationResult.Ok;
    }

    private string? ExtendRefusal()
    {
        if (!Current.IsActive || Current.EndsAt is not { } end || Current.StartedAt is not { } start)
        {
            return "Only a running session with an end can be extended.";
        }
        var length = end + ExtendStep - start;
        if (length > SessionRules.MaxDuration)
        {
            return "Sessions can last at most 24 hours in total.";
        }
        if (Current.ClosedLid && length > ClosedLidRules.MaxLength)
        {
            return "With the lid closed, a session can last at most 4 hours in total.";
        }
        return null;
    }

    public void Stop(SessionEndReason reason)
    {
        if (!Current.IsActive)
        {
            return;
        }
        var closedLid = Current.ClosedLid;
        _keepAwake.Release();
        Current = SessionSnapshot.Inactive;
        var restored = closedLid ? _lid.Restore() : OperationResult.Ok;
        Changed?.Invoke(this, EventArgs.Empty);
        switch (reason)
        {
            case SessionEndReason.EndTimeReached:
                Raise("The session has ended. Your PC can sleep normally again.", NoticeLevel.Info);
                break;
            case SessionEndReason.BatteryCutoff:
                Raise("The session stopped: the battery reached your cutoff.", NoticeLevel.Warning);
                break;
            case SessionEndReason.Unplugged:
                Raise("The closed-lid session stopped: the PC was unplugged.", NoticeLevel.Warning);
                break;
            case SessionEndReason.ClosedLidBatteryLimit:
                Raise("The closed-lid session stopped: it reached its limit on battery.", NoticeLevel.Warning);
                break;
        }
        if (!restored.Succeeded)
        {
            Raise(restored.Error!, NoticeLevel.Error);
        }
    }

    /// <summary>
    /// Changes a running session's request at once; a refusal keeps the one it had.
    /// </summary>
    public void SetKeepDisplayAwake(bool keepDisplayAwake)
    {
        if (!Current.IsActive || Current.KeepDisplayAwake == keepDisplayAwake)
        {
            return;
        }
        if (!_keepAwake.Request(keepDisplayAwake))
        {
            Raise("Windows refused to change the display request; the session keeps the one it had.", NoticeLevel.Error);
            return;
        }
        Current = Current with { KeepDisplayAwake = keepDisplayAwake };
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Ends a running session that the battery cutoff, or its closed-lid policy, no longer allows.
    /// </summary>
    public void CheckPowerNow()
    {
        if (Current.IsActive && EndReasonFor(_power.GetStatus()) is { } reason)
        {
            Stop(reason);
        }
    }

    private SessionEndReason? EndReasonFor(PowerStatus status)
    {
        if (PowerSafeguards.CutoffReached(_settings.Current.ToSafeguards(), status))
        {
            return SessionEndReason.BatteryCutoff;
        }
        if (!Current.ClosedLid)
        {
            return null;
        }
        if (!status.OnBattery)
        {
            _onBatterySince = null;
            return null;
        }
        if (!_lidPolicy.AllowBattery)
        {
            return SessionEndReason.Unplugged;
        }
        var now = _clock.UtcNow;
        _onBatterySince ??= now;
        var drained = status.BatteryPercent is { } percent && percent <= _lidPolicy.CutoffPercent;
        return drained || now - _onBatterySince >= TimeSpan.FromMinutes(_lidPolicy.BatteryMinutes)
            ? SessionEndReason.ClosedLidBatteryLimit
            : null;
    }

    /// <summary>
    /// The App calls this every second: it ends the session whose end has come, and applies the
    /// power rules, among them the minutes on battery.
    /// </summary>
    public void Tick()
    {
        if (Current.IsActive && Current.EndsAt is { } end && _clock.UtcNow >= end)
        {
            Stop(SessionEndReason.EndTimeReached);
            return;
        }
        CheckPowerNow();
    }

    private void Raise(string text, NoticeLevel level) => Notice?.Invoke(this, new SessionNotice(text, level));
}
