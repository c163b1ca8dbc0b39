namespace Vigil.App.Tray;

/// <summary>
/// The icon a tray notification shows.
/// </summary>
internal enum NotifyKind
{
    Info,
    Warning,
    Error
}
