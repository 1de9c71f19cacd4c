using System.Text;
using CalvaNix.Core.Paths;
using CalvaNix.Scanner.Patterns;
using CalvaNix.Transport;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.Scanner.Fix;

/// <summary>
/// The result of editing a site's <c>.htaccess</c>.
/// </summary>
/// <param name="HtaccessPath">Remote path of the file that was edited or created.</param>
/// <param name="AlreadyPresent">True when the block rule was already there, so nothing was written.</param>
/// <param name="HadFile">False when the file did not exist before this run created it.</param>
/// <param name="LocalCopy">The local copy of the original, or null when nothing was written.</param>
/// <param name="ServerCopy">The copy kept on the server, or null when there was no original or no home directory.</param>
/// <param name="Written">The new file content.</param>
public sealed record BlockRuleOutcome(
    string HtaccessPath, bool AlreadyPresent, bool HadFile,
    string? LocalCopy, string? ServerCopy, string Written);

/// <summary>
/// Puts the block rule into a site's <c>.htaccess</c>.
///
/// The file is read first and the original is kept: it goes to a local copy in the run folder, and, when a home directory is given, a second copy is written on the server in a dated folder under the home directory.
///
/// The new file is written to a temporary path first and then renamed into place, so a dropped connection mid upload cannot leave a half written <c>.htaccess</c>.
///
/// Rollback restores the original from the local copy; a site that had no <c>.htaccess</c> before gets the rule removed, and the file deleted when nothing else is left in it.
/// </summary>
public static class BlockRuleWriter
{
    /// <summary>The Apache configuration file this writer edits.</summary>
    public const string HtaccessName = ".htaccess";

    /// <summary>The folder under the run folder that holds the local copies of the original files.</summary>
    public const string LocalCopyFolder = "htaccess-backup";

    /// <summary>The folder in the home directory that holds the server side copies, one dated subfolder per day.</summary>
    public const string RetiredFolderName = "bugout-retired";

    /// <summary>The suffix the new file is uploaded under before it is renamed into place.</summary>
    private const string PartialSuffix = ".bugout-part";

    /// <summary>
    /// Reads the site's current <c>.htaccess</c>, keeps a copy of it, then rewrites the file with the block rule in it.
    /// </summary>
    /// <param name="fileSystem">The connection to the site's own host.</param>
    /// <param name="webRootPath">The site's document root on the server, taken from the configuration.</param>
    /// <param name="siteName">The site's configured name, used to label the backup.</param>
    /// <param name="runFolder">This run's local output folder.</param>
    /// <param name="homeDirectory">
    /// The home directory that holds <paramref name="webRootPath" />, or null when it is not known. The server copy is written only when this is given.
    /// </param>
    /// <param name="today">The date the run was opened on, used to date the server copy's folder.</param>
    /// <param name="cancellationToken">Cancels the transfer.</param>
    public static async Task<BlockRuleOutcome> ApplyAsync(
        IFileSystem fileSystem,
        string webRootPath,
        string siteName,
        string runFolder,
        string? homeDirectory,
        DateOnly today,
        CancellationToken cancellationToken = default)
    {
        var path = RemotePath.Combine(webRootPath, HtaccessName);
        var existing = await ReadAsync(fileSystem, path, cancellationToken).ConfigureAwait(false);

        // A null original never contains the rule, so the null-forgiving use of existing below
        // only runs when the file was read.
        if (HtaccessBlockRule.Contains(existing))
        {
            return new BlockRuleOutcome(path, true, true, null, null, existing!);
        }

        // The file name records whether an original existed: ".absent" marks an empty placeholder,
        // so an empty local copy is never mistaken for an empty original.
        var localFileName = OutputLayout.SafeName(siteName) + (existing == null ? ".htaccess.absent" : ".htaccess");
        var localCopy = Path.Combine(runFolder, LocalCopyFolder, localFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(localCopy)!);
        // The local copy is written before anything on the server changes, so a failure later in
        // this method still leaves the original on disk for rollback.
        await File.WriteAllBytesAsync(localCopy, Encoding.Latin1.GetBytes(existing ?? string.Empty), cancellationToken).ConfigureAwait(false);

        string? serverCopy = null;
        // With no original there is nothing to keep on the server, and with no home directory
        // there is no place outside the document root to put it.
        if (existing != null && homeDirectory != null)
        {
            // One folder per day, so a second run on the same day overwrites that day's server
            // copy of the same site rather than adding another.
            var retired = RemotePath.Combine(homeDirectory, RetiredFolderName, today.ToString("yyyy-MM-dd"));
            await FileSystemOperations
                .EnsureRemoteDirectoryAsync(fileSystem, retired, new HashSet<string>(StringComparer.Ordinal), cancellationToken)
                .ConfigureAwait(false);
            // The copy sits outside the document root, so the kept original cannot itself be
            // served as a leftover.
            serverCopy = RemotePath.Combine(retired, $"{OutputLayout.SafeName(siteName)}{HtaccessName}");
            await WriteAsync(fileSystem, serverCopy, existing, cancellationToken).ConfigureAwait(false);
        }

        // Apply receives null for a missing file and builds the content from the rule alone.
        var written = HtaccessBlockRule.Apply(existing, today);
        await WriteAsync(fileSystem, path, written, cancellationToken).ConfigureAwait(false);
        // HadFile is false only when this run created the file, which tells rollback to strip the
        // rule instead of restoring a copy.
        return new BlockRuleOutcome(path, false, existing != null, localCopy, serverCopy, written);
    }

    /// <summary>
    /// Puts the <c>.htaccess</c> back the way it was before the run touched it. When there was an original and its local copy exists, that copy is written back; otherwise the rule is stripped from the current file, which is deleted when nothing else is left in it.
    /// </summary>
    /// <param name="fileSystem">The connection to the site's own host.</param>
    /// <param name="outcome">What <see cref="ApplyAsync" /> changed.</param>
    /// <param name="cancellationToken">Cancels the transfer.</param>
    public static async Task RollbackAsync(IFileSystem fileSystem, BlockRuleOutcome outcome, CancellationToken cancellationToken = default)
    {
        // Nothing was written when the rule was already present, so there is nothing to undo.
        if (outcome.AlreadyPresent)
        {
            return;
        }

        // A missing local copy falls through to stripping, so rollback still removes the rule when
        // the run folder was cleared.
        if (outcome.HadFile && outcome.LocalCopy != null && File.Exists(outcome.LocalCopy))
        {
            var original = Encoding.Latin1.GetString(await File.ReadAllBytesAsync(outcome.LocalCopy, cancellationToken).ConfigureAwait(false));
            await WriteAsync(fileSystem, outcome.HtaccessPath, original, cancellationToken).ConfigureAwait(false);
            return;
        }

        var current = await ReadAsync(fileSystem, outcome.HtaccessPath, cancellationToken).ConfigureAwait(false);
        // A file gone since the apply is treated as empty and ends in a delete attempt that
        // tolerates its absence.
        var stripped = current == null ? string.Empty : HtaccessBlockRule.Strip(current);
        // Whitespace alone counts as empty, so a file this run created is deleted rather than left
        // as a blank .htaccess.
        if (stripped.Trim().Length == 0)
        {
            try
            {
                await fileSystem.DeleteFileAsync(outcome.HtaccessPath, cancellationToken).ConfigureAwait(false);
            }
            catch (RemotePathNotFoundException)
            {
                // The file is already gone.
            }
        }
        else
        {
            await WriteAsync(fileSystem, outcome.HtaccessPath, stripped, cancellationToken).ConfigureAwait(false);
        }
    }

    internal static async Task<string?> ReadAsync(IFileSystem fileSystem, string path, CancellationToken cancellationToken)
    {
        // A null stat means the file does not exist, which callers read as "no original" rather
        // than as an empty file.
        var entry = await fileSystem.StatAsync(path, cancellationToken).ConfigureAwait(false);
        if (entry == null)
        {
            return null;
        }

        using var buffer = new MemoryStream();
        await fileSystem.DownloadAsync(path, buffer, progress: null, cancellationToken).ConfigureAwait(false);
        // The whole file is held in memory; .htaccess files are small enough for this.
        // Latin-1 maps each byte to one character, so the original bytes survive the round trip.
        return Encoding.Latin1.GetString(buffer.ToArray());
    }

    internal static async Task WriteAsync(IFileSystem fileSystem, string path, string content, CancellationToken cancellationToken)
    {
        // Uploading beside the target keeps the temporary file on the same file system, so the
        // rename replaces it in one step.
        var partial = path + PartialSuffix;
        using (var source = new MemoryStream(Encoding.Latin1.GetBytes(content), writable: false))
        {
            await fileSystem.UploadAsync(source, partial, overwrite: true, progress: null, cancellationToken)
                .ConfigureAwait(false);
        }

        await fileSystem.RenameAsync(partial, path, overwrite: true, cancellationToken).ConfigureAwait(false);
    }
}
