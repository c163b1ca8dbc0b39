using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vigil.Core.ClosedLid;

namespace Vigil.Core.Settings;

/// <summary>
/// Keeps the settings in a JSON file at the path the App gives.
/// </summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _path;

    public SettingsService(string path)
    {
        _path = path;
        Current = Load(path);
    }

    public UserSettings Current { get; private set; }

    /// <summary>
    /// The change applies even when the file can't be written; the sentence returned then says so.
    /// </summary>
    public string? Update(Func<UserSettings, UserSettings> change)
    {
        Current = change(Current);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(Current, Json));
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "Couldn't save your settings: " + ex.Message;
        }
    }

    private static UserSettings Load(string path)
    {
        UserSettings? loaded = null;
        try
        {
            loaded = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing or unreadable file gives the defaults.
        }
        var settings = loaded ?? new UserSettings();
        // The panel selects the lid combos with First, which throws on a value they don't list.
        var defaults = ClosedLidPolicy.Default;
        return settings with
        {
            ClosedLidBatteryCutoff = ClosedLidPolicy.CutoffChoices.Contains(settings.ClosedLidBatteryCutoff)
                ? settings.ClosedLidBatteryCutoff
                : defaults.CutoffPercent,
            ClosedLidBatteryMinutes = ClosedLidPolicy.MinuteChoices.Contains(settings.ClosedLidBatteryMinutes)
                ? settings.ClosedLidBatteryMinutes
                : defaults.BatteryMinutes
        };
    }
}
