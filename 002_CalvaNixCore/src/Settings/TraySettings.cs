using System.Text.Json.Serialization;

namespace CalvaNix.Core.Settings;

/// <summary>How the application behaves in the notification area.</summary>
public sealed record TraySettings
{
    /// <summary>
    /// Catches JSON properties this version does not know, so they are written back on save instead
    /// of being lost.
    /// </summary>
    [JsonExtensionData]
    [InternalState]
    public Dictionary<string, System.Text.Json.JsonElement>? UnknownValues { get; init; }

    /// <summary>Closing the window sends the app to the tray instead of quitting.</summary>
    public bool CloseToTray { get; init; } = true;

    /// <summary>Register the app to start when Windows starts.</summary>
    public bool StartWithWindows { get; init; }

    /// <summary>Show a Windows notification when a backup finishes or goes wrong.</summary>
    public bool Toasts { get; init; } = true;

    /// <summary>True once the one-time "still running in the tray" explanation has been shown.</summary>
    [InternalState]
    public bool CloseNoteShown { get; init; }
}
