namespace CalvaNix.Engine.Verify;

/// <summary>
/// One tar entry as VerifySqliteBundle needs it: its name, what it holds, and how wide it is.
/// TypeFlag is kept raw so a link or a device node isn't mistaken for a regular file —
/// counting symlinks against a file inventory would fail the verdict the moment anyone
/// adds one.
/// </summary>
public sealed record TarEntryInfo(string Name, char TypeFlag, long Size, long Mtime = 0)
{
    /// <summary>
    /// Symbolic and hard links report false for IsRegularFile, so they are never counted as files.
    /// </summary>
    public bool IsSymbolicLink => TypeFlag == '2';

    public bool IsHardLink => TypeFlag == '1';

    /// <summary>Pre-POSIX tars mark files '\0'; POSIX says '0'. '7' is contiguous — rarely
    /// produced today, counted as a regular file.</summary>
    public bool IsRegularFile => TypeFlag is '\0' or '0' or '7';

    /// <summary>
    /// Directories are skipped by the bundle check, as are any flags not listed here.
    /// </summary>
    public bool IsDirectory => TypeFlag == '5';
}
