namespace CalvaNix.Core;

/// <summary>This build's version and the day it was released; the licence compares the day with UpdatesUntil.</summary>
public static class ReleaseInfo
{
    public const string Version = "1.0.0";

    public static DateOnly ReleaseDate { get; } = new(2026, 12, 1);
}

/// <summary>Which builds are betas: those numbered below 1.0, which carry the built-in beta licence.</summary>
public static class BetaBuild
{
    public static bool AppliesTo(Version version) => version.Major == 0;
}

/// <summary>Names the program leaves on the machine: the nightly task and the Run value that starts the tray.</summary>
public static class DevNames
{
    public const string NightlyTaskName = ProductInfo.DataFolderName + " nightly backup";

    public const string RunValueName = ProductInfo.DataFolderName;
}
