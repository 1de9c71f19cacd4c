using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalvaNix.Core.Settings;

/// <summary>
/// The on-disk form of the install marker.
/// </summary>
public sealed record InstallMarkerContent(
    [property: JsonPropertyName("startWithWindows")] bool StartWithWindows,
    [property: JsonPropertyName("version")] string? Version = null);

/// <summary>
/// The marker protocol between the installer and the application: one file, placed by the installer, consumed
/// at the first launch.
/// </summary>
public static class InstallMarker
{
    /// <summary>
    /// The name both installer and application expect; changing it breaks the handoff.
    /// </summary>
    public const string FileName = "install.json";

    /// <summary>
    /// Read the marker at <paramref name="path"/>, translate its Startup answer into settings, then delete the file --
    /// "Later" installs are deleted too, the decision is taken. Returns null when there is no marker.
    /// </summary>
    public static InstallMarkerContent? Adopt(string path, SettingsStore settings)
    {
        InstallMarkerContent? content;
        try
        {
            // No marker is the usual case after the first launch and leaves settings untouched.
            if (!File.Exists(path)) return null;
            content = JsonSerializer.Deserialize<InstallMarkerContent>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable marker counts as absent, with no settings written; it is still deleted below.
            content = null;
        }

        // Only a "yes" is written; a "no" or an unreadable marker leaves any existing tray setting
        // as it was.
        if (content is not null && content.StartWithWindows)
            settings.Update(s => s with { Tray = (s.Tray ?? new()) with { StartWithWindows = true } });

        // Deleted in every case so the answer is applied at most once; a failed delete means it is
        // adopted again next launch.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        return content;
    }

    /// <summary>The marker's JSON form.</summary>
    public static string Serialize(InstallMarkerContent content) => JsonSerializer.Serialize(content);
}
