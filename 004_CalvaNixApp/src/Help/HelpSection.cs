namespace CalvaNix.App.Help;

/// <summary>
/// The sections of the settings help: one to each settings page, and one to each page that carries its own.
/// </summary>
public enum HelpSection
{
    /// <summary>
    /// The first six follow the settings pages, in the same order as SettingsSection.
    /// </summary>
    General,
    Backups,
    SecondCopy,
    Nightly,
    Background,
    Advanced,
    HostingAccount,
    InstaSync,
    Key,
}
