using Microsoft.Win32;

namespace CalvaNix.App.Services.Tray;

/// <summary>
/// "Start with Windows". The per-user Run key, nothing machine-wide, so it never needs elevation and a
/// machine full of accounts each decide for themselves.
///
/// The command carries --tray, so the app starts in the tray without showing a window.
/// </summary>
public static class StartupRegistration
{
    /// <summary>
    /// Which value this saves to, read from DevNames.RunValueName at the moment it is asked rather than cached.
    /// </summary>
    public static string DefaultValueName => Core.DevNames.RunValueName;
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string TrayArgument = "--tray";

    /// <summary>
    /// The command Windows runs at logon. Public so the callers and the tests cannot drift apart silently.
    /// </summary>
    public static string CommandFor(string exePath) => $"\"{exePath}\" {TrayArgument}";

    /// <summary>True when this exe is currently registered.</summary>
    public static bool IsRegistered(string exePath, string? valueName = null)
    {
        valueName ??= DefaultValueName;
        // Off Windows there is no Run key, so nothing is ever reported as registered.
        if (!OperatingSystem.IsWindows()) return false;
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
        var value = key?.GetValue(valueName) as string;
        // Any other command under the same value name, such as another exe path, counts as not
        // registered. Only the letter case of the path may differ.
        return value is not null && string.Equals(value, CommandFor(exePath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Register or remove the Run value. Removal leaves the rest of the Run key alone.</summary>
    public static void Apply(bool enabled, string exePath, string? valueName = null)
    {
        valueName ??= DefaultValueName;
        if (!OperatingSystem.IsWindows()) return;
        // CreateSubKey opens the Run key for writing and creates it if it is missing.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, true);
        if (key is null) return;
        // SetValue overwrites whatever command was stored under this name, so re-registering from
        // a moved exe replaces the old path.
        if (enabled) key.SetValue(valueName, CommandFor(exePath), RegistryValueKind.String);
        else if (key.GetValue(valueName) is not null) key.DeleteValue(valueName, false);
    }
}
