/*
 * Gives the session controller in-memory versions of its Windows-facing interfaces. Each one
 * exposes a switch a test can set, or the state it last received. Rig joins them with a real
 * SettingsService, a JSON journal and a ClosedLidGuard in a new temporary folder. A test drives
 * Controller and then checks the clock, the power, the lid actions, the watchdog, Notices or the
 * files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Vigil.Core.ClosedLid;
using Vigil.Core.Power;
using Vigil.Core.Sessions;
using Vigil.Core.Settings;

namespace Vigil.Core.Tests;

// Stand-ins for the Windows-facing interfaces only; the rest is the core as the App joins it.
internal sealed class FakeClock : IClock
{
    /// <summary>
    /// A fixed start instant; tests move time by setting UtcNow, which Tick compares with the
    /// session's end.
    /// </summary>
    public DateTimeOffset UtcNow { get; set; } = new(2026, 3, 10, 9, 0, 0, TimeSpan.Zero);
}

internal sealed class FakePower : IPowerStatusProvider
{
    /// <summary>
    /// Plugged in at 80% by default, so the start safeguards pass until a test sets another Status.
    /// </summary>
    public PowerStatus Status { get; set; } = new(PowerSource.PluggedIn, true, 80);

    public PowerStatus GetStatus() => Status;
}

internal sealed class FakeKeepAwake : IKeepAwakeRequest
{
    public bool Refuse { get; set; }

    /// <summary>Null when released or never asked; else whether the display is kept on.</summary>
    public bool? Held { get; private set; }

    /// <summary>
    /// A refused request leaves Held as it was, matching the rule that a refusal keeps the earlier
    /// request.
    /// </summary>
    public bool Request(bool keepDisplayAwake)
    {
        if (!Refuse)
        {
            Held = keepDisplayAwake;
        }
        return !Refuse;
    }

    public void Release() => Held = null;
}

internal sealed class FakeLidSetting : ILidCloseSetting
{
    /// <summary>
    /// Each source starts with a different action, so a test can check each written value apart
    /// from the other.
    /// </summary>
    public Dictionary<PowerSource, LidCloseAction> Actions { get; } = new()
    {
        [PowerSource.PluggedIn] = LidCloseAction.Sleep,
        [PowerSource.OnBattery] = LidCloseAction.Hibernate
    };

    public bool FailWrites { get; set; }

    public LidCloseAction Read(PowerSource source) => Actions[source];

    public void Write(PowerSource source, LidCloseAction action)
    {
        // When FailWrites is set, every Write throws Win32Exception, the error type the interface
        // says Windows failures take.
        if (FailWrites)
        {
            throw new Win32Exception(5);
        }
        Actions[source] = action;
    }
}

internal sealed class FakeWatchdog : ILidWatchdog
{
    public bool Armed { get; private set; }

    public void Arm() => Armed = true;

    public void Disarm() => Armed = false;
}

/// <summary>
/// The controller with real settings, guard and journal files in a folder of its own.
/// </summary>
internal sealed class Rig : IDisposable
{
    /// <summary>
    /// Each Rig gets its own folder; Dispose deletes it with everything in it.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("vigil-").FullName;
    public FakeClock Clock { get; } = new();
    public FakePower Power { get; } = new();
    public FakeKeepAwake KeepAwake { get; } = new();
    public FakeLidSetting Lid { get; } = new();
    public FakeWatchdog Watchdog { get; } = new();
    public SettingsService Settings { get; }
    public JsonLidRecoveryJournal Journal { get; }
    public SessionController Controller { get; }
    public List<SessionNotice> Notices { get; } = new();

    public Rig(Func<UserSettings, UserSettings>? settings = null)
    {
        Settings = new SettingsService(Path.Combine(Folder, "settings.json"));
        if (settings != null)
        {
            // The change goes through Update, so it is also written to settings.json before the
            // controller is built. The returned error text is ignored.
            Settings.Update(settings);
        }
        Journal = new JsonLidRecoveryJournal(Path.Combine(Folder, "lid.json"));
        var guard = new ClosedLidGuard(Lid, Journal, Watchdog, 4242);
        Controller = new SessionController(Clock, Settings, Power, KeepAwake, guard);
        // Subscribing here collects every notice, including those raised by a failed Start.
        Controller.Notice += (_, notice) => Notices.Add(notice);
    }

    public void Dispose() => Directory.Delete(Folder, recursive: true);
}
