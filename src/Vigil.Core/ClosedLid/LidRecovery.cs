using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vigil.Core.Power;

namespace Vigil.Core.ClosedLid;

/// <summary>
/// What Windows does when the lid closes, with the values of its lid-close setting.
/// </summary>
public enum LidCloseAction
{
    DoNothing = 0,
    Sleep = 1,
    Hibernate = 2,
    ShutDown = 3
}

/// <summary>
/// Reads and writes the lid-close action for one power source; Windows errors come out as
/// Win32Exception.
/// </summary>
public interface ILidCloseSetting
{
    LidCloseAction Read(PowerSource source);

    void Write(PowerSource source, LidCloseAction action);
}

/// <summary>
/// A helper that puts the lid-close action back should this process die or freeze.
/// </summary>
public interface ILidWatchdog
{
    void Arm();

    void Disarm();
}

/// <summary>
/// The actions that were in force before a session changed them, and who changed them.
/// </summary>
public sealed record LidRecoveryRecord(int OwnerProcessId, LidCloseAction PluggedIn, LidCloseAction OnBattery);

public interface ILidRecoveryJournal
{
    /// <summary>
    /// Null when there is nothing to put back; throws InvalidDataException for a file that
    /// can't be read.
    /// </summary>
    LidRecoveryRecord? Load();

    void Save(LidRecoveryRecord record);

    void Clear();
}

/// <summary>
/// The journal as a JSON file, so that another process, or the next start, can read it.
/// </summary>
public sealed class JsonLidRecoveryJournal : ILidRecoveryJournal
{
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    private readonly string _path;

    public JsonLidRecoveryJournal(string path)
    {
        _path = path;
    }

    public LidRecoveryRecord? Load()
    {
        if (!File.Exists(_path))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<LidRecoveryRecord>(File.ReadAllText(_path), Json)
                   ?? throw new InvalidDataException("The lid recovery file is empty.");
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            throw new InvalidDataException("The lid recovery file can't be read: " + ex.Message, ex);
        }
    }

    public void Save(LidRecoveryRecord record)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(record, Json));
    }

    public void Clear() => File.Delete(_path);
}

/// <summary>
/// Tells a frozen owner from a busy one by the time since its last heartbeat. Times are ticks of
/// a monotonic clock.
/// </summary>
public sealed class HeartbeatMonitor
{
    /// <summary>
    /// The App beats once a second; a UI thread busy for half a minute is not taken for frozen.
    /// </summary>
    private static readonly TimeSpan SuspectAfter = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The last wait for a heartbeat once the owner is suspect.
    /// </summary>
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(15);

    private TimeSpan _lastBeat;

    public HeartbeatMonitor(TimeSpan now)
    {
        _lastBeat = now;
    }

    public void Beat(TimeSpan now) => _lastBeat = now;

    public bool IsSuspect(TimeSpan now) => SilenceAt(now) >= SuspectAfter;

    public TimeSpan SilenceAt(TimeSpan now) => now - _lastBeat;
}
