using System.Runtime.InteropServices;

namespace CalvaNix.Storage.Restic;

/// <summary>
/// Finds the restic binary the backup engine runs.
/// </summary>
public sealed class ResticLocator
{
    /// <summary>The restic version CalvaNix is qualified against.</summary>
    public const string RequiredVersion = "0.19.1";

    /// <summary>Overrides <see cref="Find"/> when set.</summary>
    public const string EnvironmentVariable = "CALVANIX_RESTIC";

    /// <inheritdoc cref="Find(string?)" />
    /// <param name="explicitPath">Wins over every other source when present.</param>
    /// <exception cref="ResticNotFoundException"/>
    public ResticLocator(string? explicitPath = null)
    {
        Path = explicitPath ?? Find()
            ?? throw new ResticNotFoundException(
                $"restic {RequiredVersion} was not found. Build the solution once " +
                $"(tools/restic fetches it), or set {EnvironmentVariable} to the binary.");
    }

    /// <summary>
    /// The resolved binary.
    /// </summary>
    public string Path { get; }

    /// <summary>What restic is called on this platform.</summary>
    public static string BinaryName =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "restic.exe" : "restic";

    /// <summary>The runtime identifier of the bundled binary's folder.</summary>
    public static string RuntimeIdentifier =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "win-x64" : "linux-x64";

    /// <inheritdoc cref="Find(string?)" />
    public static string? Find() => Find(null);

    /// <summary>
    /// Looks for restic four places, in order: the environment variable, a <c>restic</c>
    /// folder beside the application, the source-tree bundle in this or any parent
    /// directory, and the folders on <c>PATH</c>.
    /// </summary>
    /// <param name="environmentValue">
    /// The variable's value; when <see langword="null"/> the process environment is read.
    /// </param>
    /// <returns>Absolute path, or <see langword="null"/> when nothing is runnable.</returns>
    public static string? Find(string? environmentValue)
    {
        string? fromEnvironment = environmentValue
            ?? Environment.GetEnvironmentVariable(EnvironmentVariable);
        // A value that is blank or names no existing file falls through to the next source instead
        // of failing, so a stale variable does not block the bundled copy.
        if (!string.IsNullOrWhiteSpace(fromEnvironment) && File.Exists(fromEnvironment)) return fromEnvironment;

        // This is the layout of a published app, where restic ships in a folder next to the
        // executable.
        string beside = System.IO.Path.Combine(AppContext.BaseDirectory, "restic", BinaryName);
        if (File.Exists(beside)) return beside;

        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // The walk stops once Parent is null at the filesystem root, so a build output folder
        // nested any depth under the source tree still finds tools/restic.
        while (directory is not null)
        {
            string bundled = System.IO.Path.Combine(
                directory.FullName, "tools", "restic", "bin", RuntimeIdentifier, BinaryName);
            if (File.Exists(bundled)) return bundled;
            directory = directory.Parent;
        }

        string searched = Environment.GetEnvironmentVariable("PATH") ?? "";
        // RemoveEmptyEntries drops the empty entries produced by doubled or trailing separators,
        // and Trim copes with spaces around an entry.
        foreach (var folder in searched.Split(
            System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            string candidate = System.IO.Path.Combine(folder.Trim(), BinaryName);
            if (File.Exists(candidate)) return candidate;
        }

        // Returning null leaves the choice of error to the caller; the constructor turns it into
        // ResticNotFoundException.
        return null;
    }
}
