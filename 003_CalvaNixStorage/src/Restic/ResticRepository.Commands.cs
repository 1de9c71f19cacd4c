/*
 * Drives the restic command-line tool against one repository folder. Each public method builds an
 * argument list, runs it through the runner with the passphrase passed in the environment, and
 * turns the exit code and JSON output into a result or a ResticException. Every argument builder
 * except InitArguments starts from Common, which adds the repository path, JSON output and a
 * lock-wait timeout. Many commands go through RunWithUnlockAsync, which on a lock failure runs
 * unlock and retries the command once. Streaming commands parse standard output line by line as
 * JSON messages and pick out the types they need, such as status, summary or node.
 */
using System.Globalization;
using System.Text .Json;

using CalvaNix.Engine;

namespace CalvaNix.Storage .Restic;

/// <summary>
/// The operations the repository drivers need, one per restic verb.
/// </summary>
/// <remarks>
/// What we use restic for, and no more:
///
/// <list type="bullet">
///   <item><description><c>init</c> to create it, <c>backup</c> to put data in it,
///     <c>snapshots</c> / <c>ls</c> to look at it, <c>find</c> to see history,
///     <c>restore</c> and <c>dump</c> to get data back.</description></item>
///   <item><description><c>stats</c> to size it, <c>forget</c> and <c>prune</c>
///     for retention, <c>check</c> to verify it, <c>copy</c> for the offsite tier.</description></item>
///   <item><description><c>version</c>, <c>cat config</c> and <c>unlock</c>
///     for housekeeping.</description></item>
/// </list>
///
/// Encryption is restic's; deduplication and chunking are restic's.
/// </remarks>
public sealed partial class ResticRepository
{
    /// <summary>How long commands wait on repository locks before giving up.</summary>
    public static readonly TimeSpan LockRetry = TimeSpan .FromMinutes( 2 );

    /// <summary>
    /// Runs the restic process for every instance command; the static InitAsync takes its own
    /// runner instead.
    /// </summary>
    private readonly ResticRunner runner;
    /// <summary>
    /// Called each time an environment is built, so the passphrase is fetched again for every
    /// command rather than kept as a string in this object.
    /// </summary>
    private readonly Func< string > passphrase;

    /// <summary>
    /// Nothing is checked here; a path that holds no repository only shows up as restic failures
    /// later, or as Exists returning false.
    /// </summary>
    public ResticRepository( ResticRunner runner, string path, Func< string > passphrase )
    {
        this .runner     = runner;
        this .Path       = path;
        this .passphrase = passphrase;
    }

    public string Path { get; }

    /// <summary>Whether there is already a repository here.</summary>
    public bool Exists => File .Exists( System .IO .Path .Combine( Path, "config" ) );

    /// <summary>
    /// Global options come before the verb and its arguments. For example, with Path "/r",
    /// Common("cat", "config") gives --repo /r --json --retry-lock 2m cat config. The minutes are
    /// truncated to an int, so a LockRetry of 90 seconds would become "1m".
    /// </summary>
    internal IReadOnlyList< string > Common( params string[] rest )
    {
        List< string > arguments = [ "--repo", Path, "--json", "--retry-lock", $"{ (int) LockRetry .TotalMinutes }m" ];

        arguments .AddRange( rest );

        return arguments;
    }

    /// <summary>
    /// Static because it is needed before any repository exists. It adds no --retry-lock, since
    /// there is no lock to wait on yet.
    /// </summary>
    internal static IReadOnlyList< string > InitArguments( string? path, string? from_repo, int? pack_size_mib )
        => InitArgumentsCore( path, from_repo, pack_size_mib );

    private static IReadOnlyList< string > InitArgumentsCore( string? path, string? from_repo, int? pack_size_mib )
    {
        // The null-forgiving operator only silences the compiler; a null path would still go into
        // the list as a null entry.
        List< string > arguments = [ "--repo", path!, "--json", "init" ];

        // --copy-chunker-params takes the chunker settings from the other repository, so later
        // copies between the two can deduplicate.
        if ( from_repo is not null )
            arguments .AddRange( [ "--from-repo", from_repo, "--copy-chunker-params" ] );

        // Invariant culture keeps the number in plain ASCII digits whatever the process locale is.
        if ( pack_size_mib is int p )
            arguments .AddRange( [ "--pack-size", p .ToString( CultureInfo .InvariantCulture ) ] );

        return arguments;
    }

    /// <summary>
    /// Options follow the backup verb and the source paths come last. In stdin mode, the paths are
    /// ignored entirely.
    /// </summary>
    internal IReadOnlyList< string > BackupArguments( IReadOnlyList< string > paths, BackupOptions options )
    {
        List< string > arguments = [ .. Common( "backup" ) ];


        foreach ( string tag in options .Tags )
            arguments .AddRange( [ "--tag", tag ] );

        if ( options .Host is not null )
            arguments .AddRange( [ "--host", options.Host ] );

        foreach ( string exclude in options .Excludes )
            arguments .AddRange( [ "--exclude", exclude ] );

        if ( options .PackSizeMiB is int pack )
            arguments .AddRange( [ "--pack-size",   pack .ToString( CultureInfo .InvariantCulture ) ] );

        if ( options .LimitUploadKiB is int limit )
            arguments .AddRange( [ "--limit-upload", limit .ToString( CultureInfo .InvariantCulture ) ] );

        // With --stdin, restic reads the data from standard input and stores it under the given
        // file name instead of walking folders.
        if ( options .StdinFilename is not null )
            arguments .AddRange( [ "--stdin", "--stdin-filename", options.StdinFilename ] );
        else
            foreach ( string path in paths )
                arguments .Add( path );

        return arguments;
    }

    /// <summary>
    /// The snapshot id and --target go straight after the verb; any include patterns and --verify
    /// follow.
    /// </summary>
    internal IReadOnlyList< string > RestoreArguments( string snapshot_id, string target, RestoreOptions options )
    {
        List< string > arguments = [ .. Common( "restore", snapshot_id, "--target", target ) ];

        foreach ( string include in options .Includes )
            arguments .AddRange( [ "--include", include ] );

        if ( options .Verify )
            arguments .Add( "--verify" );

        return arguments;
    }

    /// <summary>
    /// Builds the forget command from a retention policy, with optional host and tag filters and an
    /// optional --prune.
    /// </summary>
    internal IReadOnlyList< string > ForgetArguments( RetentionPolicy policy, bool prune, string? host, IReadOnlyList< string > tags )
    {
        List< string > args = [ .. Common( "forget" ) ];


        // Adds a keep flag only when its value is positive, so zero or negative fields are left
        // out. For example, KeepLast 0 and KeepDaily 7 produce only --keep-daily 7.
        void Keep( string name, int value )
        {
            if ( value > 0 )
                args .AddRange( [ name, value .ToString( CultureInfo .InvariantCulture ) ] );
        }

        Keep( "--keep-last",    policy .KeepLast );
        Keep( "--keep-daily",   policy .KeepDaily );
        Keep( "--keep-weekly",  policy .KeepWeekly );
        Keep( "--keep-monthly", policy .KeepMonthly );
        Keep( "--keep-yearly",  policy .KeepYearly );

        if ( host is not null )
            args .AddRange( [ "--host", host ] );

        foreach ( string tag in tags )
            args .AddRange( [ "--tag", tag ] );

        // With --prune, restic also removes the data no longer referenced, so no separate
        // PruneAsync call is needed.
        if ( prune )
            args .Add( "--prune" );

        return args;
    }

    /// <summary>
    /// --pack-size is placed before the copy verb, with --from-repo and the snapshot ids after it.
    /// An empty id list adds no ids at all.
    /// </summary>
    internal IReadOnlyList< string > CopyArguments( string from_repo, IReadOnlyList< string > snapshot_ids,
                                                    int? pack_size_mib )
    {
        List< string > arguments = [ .. Common() ];

        if ( pack_size_mib is int pack )
            arguments .AddRange( [ "--pack-size", pack .ToString( CultureInfo .InvariantCulture ) ] );

        arguments .AddRange( [ "copy", "--from-repo", from_repo ] );
        arguments .AddRange( snapshot_ids );

        return arguments;
    }
}

// ───────────────────────────── operations ──────────────────────────────

public sealed record ResticResult( int ExitCode, string StandardOutput, string StandardError )
{
    /// <summary>
    /// Only exit code 0 counts as success. Callers give some other codes their own meaning: 3 in a
    /// backup, 11 for locks and 1 in a check.
    /// </summary>
    public bool Succeeded => ExitCode == 0;
}

public sealed partial class ResticRepository
{
    /// <summary>Creates the repository.</summary>
    public static async Task InitAsync( ResticRunner runner, string path, string passphrase,
                                        string? fromRepo, string? fromPassphrase, int? packSizeMiB,
                                        CancellationToken cancellationToken )
    {
        // The folder is created before restic runs, so a missing parent path does not make init
        // fail.
        Directory .CreateDirectory( path );

        // The environment carries both passphrases, the new one and the one for the source
        // repository. This call is not wrapped in the unlock retry.
        ResticResult result = await runner .RunAsync( InitArguments( path, fromRepo, packSizeMiB ),
                                                      new ResticEnvironment( passphrase, fromPassphrase ), cancellationToken )
                                          .ConfigureAwait( false );

        if ( !result .Succeeded )
            throw ResticException .From( "Creating the repository", result .ExitCode, result .StandardError );
    }


    /// <summary>
    /// Runs without repository arguments, so it works with no repository present, and it is not
    /// wrapped in the unlock retry.
    /// </summary>
    public async Task< ResticVersion > VersionAsync( CancellationToken cancellationToken )
    {
        ResticResult result = await runner .RunAsync( ["version"], Environment(), cancellationToken ) .ConfigureAwait( false );

        if ( !result .Succeeded )
            throw ResticException .From( "restic version", result .ExitCode, result .StandardError );

        // Splits the output on spaces. For output "a b c", the first field is "b" and the second
        // is "c". A single word fills both fields, and empty output gives two empty strings.
        string[] parts = result .StandardOutput .Trim() .Split( ' ', StringSplitOptions .RemoveEmptyEntries );
        return new ResticVersion( parts .Length > 1 ? parts[ 1 ] : result .StandardOutput .Trim(),
                                  parts .Length > 0 ? parts[ ^ 1 ] : "" );
    }

    /// <summary><c>restic cat config</c> — the repository's immutable settings.</summary>
    public async Task< ResticConfig > CatConfigAsync( CancellationToken cancellationToken )
    {
        // Run throws on any non-zero exit, so only the JSON parse can fail after this point.
        ResticResult result = await Run( Common( "cat", "config" ), cancellationToken, "Reading the repository config" )
                                .ConfigureAwait( false );

        // The exception reports exit code 0 because the process itself succeeded.
        return ResticJson .Parse< ResticConfig >( result .StandardOutput )
               ?? throw new ResticException( "Reading the repository config: no JSON", 0, "" );
    }


    /// <summary>
    /// Takes one backup. <see cref="BackupOptions.StdinFilename"/> non-null streams
    /// standard input instead of walking folders.
    /// </summary>
    public async Task< (BackupSummary summary, IReadOnlyList< string > warnings) > BackupAsync(
        IReadOnlyList< string > paths, BackupOptions options, Stream? standardInput,
        IProgress< BackupStatus >? progress, CancellationToken cancellationToken )
    {
        // Set by the stdout callback below; if restic prints several summary messages, the last
        // one wins.
        BackupSummary? summary = null;

        ResticResult result;

        // When a stream is given there is no unlock retry: a second run would get the same stream,
        // which the first run has already read.
        if ( standardInput is null )
            result = await RunWithUnlockAsync( Command, cancellationToken ).ConfigureAwait( false );
        else
            result = await Command().ConfigureAwait( false );

        Task< ResticResult > Command()
            => runner .RunLinesAsync( BackupArguments( paths, options ), Environment(), standardInput, OnStdoutLine, cancellationToken, true );

        // Each stdout line may contain JSON messages. Status messages are passed to the progress
        // reporter and summary messages are stored; all other types are ignored.
        void OnStdoutLine( string line )
        {
            foreach ( JsonDocument document in ResticJson .Lines( line ) )
            using ( document )
            {
                switch ( ResticJson .MessageType( document.RootElement ) )
                {
                    case "status"  : progress?.Report( JsonSerializer .Deserialize< BackupStatus  >( document.RootElement, ResticJson .Options )! ); break;
                    case "summary" : summary = JsonSerializer .Deserialize< BackupSummary >( document.RootElement, ResticJson .Options );            break;
                }
            }
        }

        List< string > warnings = [];

        // Exit code 3 still produced a snapshot, so the missing files become a warning built from
        // the tail of standard error instead of an exception.
        if ( result .ExitCode == 3 ) // some source files could not be read
            warnings .Add( "Some source files could not be read; the snapshot was written without them: " +
                           ResticException .Tail( result .StandardError ) );
        else if ( !result .Succeeded )
            throw ResticException .From( "Backup", result .ExitCode, result .StandardError );

        // A missing summary throws even after exit 0 or 3, so callers always get a summary or an
        // exception.
        return (summary ?? throw new ResticException( "Backup finished without a summary line.", result .ExitCode, result .StandardError ), warnings);
    }


    /// <summary>
    /// Lists snapshots, optionally filtered by host and tags. A null parse result gives an empty
    /// list rather than an exception.
    /// </summary>
    public async Task< IReadOnlyList< ResticSnapshot > > SnapshotsAsync( string? host, IReadOnlyList< string > tags, CancellationToken cancellationToken )
    {
        List< string > arguments = [ .. Common( "snapshots" ) ];

        if ( host is not null )
            arguments.AddRange( ["--host", host] );

        // The null-coalescing check lets a null tag list through even though the parameter type is
        // not nullable.
        foreach ( string tag in tags ?? [] )
            arguments .AddRange( [ "--tag", tag ] );

        ResticResult result = await Run( arguments, cancellationToken, "Listing snapshots" ) .ConfigureAwait( false );

        return ResticJson .Parse< List< ResticSnapshot > >( result .StandardOutput ) ?? [];
    }


    public async Task< IReadOnlyList< LsEntry > > LsAsync( string snapshotId, string? path, bool recursive, CancellationToken cancellationToken )
    {
        List< string > arguments = [ .. Common( "ls", snapshotId ) ];

        if ( recursive )
            arguments .Add( "--recursive" );

        if ( path is not null )
            arguments .Add( path );

        // Filled by the stdout callback of Command, which the return statement below reads after
        // the run.
        List<LsEntry> entries = [];

        ResticResult result = await RunWithUnlockAsync( Command, cancellationToken ).ConfigureAwait( false );

        if ( !result .Succeeded )
            throw ResticException .From( "Listing the snapshot", result .ExitCode, result .StandardError );

        return entries;

        Task< ResticResult > Command()
        {
            // Cleared at the start of each attempt, because after an unlock the command runs a
            // second time; without this, the first attempt's nodes would appear twice.
            entries .Clear();

            return runner .RunLinesAsync( arguments, Environment(), null, OnStdoutLine, cancellationToken, false );

            void OnStdoutLine( string line )
            {
                foreach ( JsonDocument document in ResticJson .Lines( line ) )
                using ( document )
                {
                    // Only node messages become entries; any other message type on the stream is
                    // skipped.
                    if ( ResticJson .MessageType( document.RootElement ) == "node" )
                        entries .Add( JsonSerializer .Deserialize< LsEntry >( document.RootElement, ResticJson .Options )! );
                }
            }
        }
    }


    /// <summary>
    /// Where a path was, and whether it changed. Finding the same content in several
    /// snapshots returns each of them — versions are the answer, not a nuisance.
    /// </summary>
    public async Task< IReadOnlyList< FindResult > > FindAsync( string resticPath, string? host, IReadOnlyList< string > tags, CancellationToken cancellationToken )
    {
        // The path to search for goes last, after the host and tag filters.
        List< string > arguments = [ .. Common( "find" ) ];

        if ( host is not null )
            arguments .AddRange( ["--host", host] );

        foreach ( string tag in tags ?? [] )
            arguments .AddRange( [ "--tag", tag ] );

        arguments .Add( resticPath );

        var result = await Run( arguments, cancellationToken, "Finding versions" ).ConfigureAwait( false );

        // Empty or whitespace-only output is treated as no matches, before any parsing is tried.
        return string .IsNullOrWhiteSpace( result .StandardOutput )
                   ? []
                   : ResticJson .Parse< List< FindResult > >( result .StandardOutput ) ?? [];
    }


    /// <summary>
    /// Restores a snapshot into a target folder.
    /// </summary>
    public async Task< RestoreSummary > RestoreAsync(
        string snapshotId, string target, RestoreOptions options, CancellationToken cancellationToken )
    {
        // Creates the target up front, including any missing parent folders.
        Directory .CreateDirectory( target );

        RestoreSummary? summary = null;

        var result = await RunWithUnlockAsync( Command, cancellationToken ).ConfigureAwait( false );

        if ( !result .Succeeded )
            throw ResticException .From( "Restore", result .ExitCode, result .StandardError );

        // Unlike BackupAsync, a run that ends without a summary message returns an all-zero
        // summary instead of throwing.
        return summary ?? new RestoreSummary( 0, 0, 0, 0, 0, 0 );

        Task< ResticResult > Command()
            => runner .RunLinesAsync( RestoreArguments( snapshotId, target, options ), Environment(), null,
                                      OnStdoutLine, cancellationToken, true );

        // Progress goes to stdout, one object per line; with `--json` the final
        // object is the summary.
        void OnStdoutLine( string line )
        {
            foreach ( JsonDocument document in ResticJson .Lines( line ) )
            using ( document )
            {
                if ( ResticJson .MessageType( document.RootElement ) == "summary" )
                    summary = JsonSerializer .Deserialize< RestoreSummary >( document.RootElement, ResticJson .Options );
            }
        }
    }


    /// <summary>
    /// Writes one file from a snapshot as a plain byte stream.
    /// </summary>
    public async Task DumpAsync( string snapshotId, string path, string? archive, Stream destination,
                                 CancellationToken cancellationToken )
    {
        // Built without Common because it leaves out --json, so restic writes the raw bytes that
        // RunStreamingAsync copies into destination. There is no unlock retry here, because a
        // second run would write into the same destination again.
        List<string> arguments = ["--repo", Path, "--retry-lock", $"{ (int) LockRetry .TotalMinutes }m", "dump", snapshotId, path ];

        // Passes --archive with the caller's value, which selects the container format for the
        // dumped data.
        if ( archive is not null )
            arguments.AddRange( ["--archive", archive] );

        ResticResult result = await runner .RunStreamingAsync( arguments, Environment(), null, destination, cancellationToken ) .ConfigureAwait( false );

        if ( !result .Succeeded )
            throw ResticException .From( "Dump", result .ExitCode, result .StandardError );
    }
}

// ──────────────────────────── maintenance ──────────────────────────────

public sealed partial class ResticRepository
{
    /// <summary>
    /// RawData maps to raw-data; any other StatsMode value maps to restore-size.
    /// </summary>
    public async Task< ResticStats > StatsAsync( StatsMode mode, string? snapshotId, CancellationToken cancellationToken )
    {
        List<string> arguments = [.. Common( "stats", "--mode", mode == StatsMode.RawData ? "raw-data" : "restore-size" )];

        // With a snapshot id, the statistics cover only that snapshot instead of the whole
        // repository.
        if ( snapshotId is not null )
            arguments.Add( snapshotId );

        ResticResult result = await Run( arguments, cancellationToken, "Repository statistics" ) .ConfigureAwait( false );

        return ResticJson .Parse< ResticStats >( result .StandardOutput ) ?? throw new ResticException( "stats: no JSON", 0, "" );
    }


    public async Task< IReadOnlyList< ForgetGroup > > ForgetAsync( RetentionPolicy policy, bool prune, string? host, IReadOnlyList< string > tags, CancellationToken cancellationToken )
    {
        ResticResult result = await Run( ForgetArguments( policy, prune, host, tags ), cancellationToken, "Applying the retention policy" ) .ConfigureAwait( false );


        // The JSON array starts at the first bracket of the output.
        string text = result .StandardOutput .Trim();

        // Text before the first bracket is skipped. For example, "note\n[{...}]" is parsed from
        // "[". Output with no bracket gives an empty list.
        int     start   = text .IndexOf( '[' );

        return start >= 0 ? ResticJson .Parse< List< ForgetGroup > >( text [ start .. ] ) ?? [] : [];
    }


    /// <summary>
    /// Failures come back as a ResticException from Run, after one unlock-and-retry if the
    /// repository was locked.
    /// </summary>
    public Task PruneAsync( CancellationToken cancellationToken )
        => Run( Common( "prune" ), cancellationToken, "Pruning" );


    /// <summary>
    /// Verifies the repository, optionally reading back only the subset of pack data named by
    /// readDataSubset.
    /// </summary>
    public async Task< CheckResult > CheckAsync( string? readDataSubset, CancellationToken cancellationToken )
    {
        List< string > arguments = [ .. Common( "check" ) ];

        if ( readDataSubset is not null )
            arguments .AddRange( [ "--read-data-subset", readDataSubset ] );

        ResticResult result = await RunWithUnlockAsync( () => runner .RunAsync( arguments, Environment(), cancellationToken ), cancellationToken ).ConfigureAwait( false );

        // Stays null if no summary with num_errors appears, which decides below whether a failed
        // exit is an answer or an error.
        long?   errors = null;

        foreach ( JsonDocument document in ResticJson .Lines( result .StandardOutput ) )
        using ( document )
        {
            // If several summary objects appear, the last one wins.
            if ( ResticJson .MessageType( document .RootElement ) == "summary" && document .RootElement .TryGetProperty( "num_errors", out JsonElement num ) )
                errors = num .GetInt64();
        }

        // restic exits 1 when it found errors, with their count in the summary: that is the
        // check's answer. Only a non-zero exit without a summary means the check did not run.
        if ( !result .Succeeded && errors is null )
            throw ResticException .From( "Check", result .ExitCode, result .StandardError );

        // Standard error is split into trimmed, non-empty lines, and lines starting with '{' are
        // dropped as JSON messages; the rest forms the human-readable report.
        List<string> report = [ .. result.StandardError.Split( '\n', StringSplitOptions .RemoveEmptyEntries | StringSplitOptions .TrimEntries ).Where( line => !line.StartsWith( '{' ) ) ];

        // A successful run without a summary counts as zero errors.
        return new CheckResult( errors ?? 0, report );
    }


    /// <summary>
    /// Copies snapshots from another repository into this one. The environment carries both
    /// passphrases, but the unlock retry only clears locks on this repository.
    /// </summary>
    public async Task CopyFromAsync( string fromRepo, string? fromPassphrase,
                                     IReadOnlyList< string > snapshotIds, int? packSizeMiB,
                                     CancellationToken cancellationToken )
    {
        ResticResult result = await RunWithUnlockAsync( () => runner .RunAsync( CopyArguments( fromRepo, snapshotIds, packSizeMiB ), new( passphrase(), fromPassphrase ), cancellationToken ), cancellationToken ).ConfigureAwait( false );

        if ( !result .Succeeded )
            throw ResticException .From( "Copy to the offsite repository", result .ExitCode, result .StandardError );
    }
    /// <summary>
    /// Goes through Run, so an unlock that itself fails with exit code 11 triggers one more unlock
    /// and one retry.
    /// </summary>
    public Task UnlockAsync( CancellationToken cancellationToken )
        => Run( [ "--repo", Path, "--json", "unlock" ], cancellationToken, "Unlock" );


    /// <summary>
    /// An empty list completes at once and does not start restic at all.
    /// </summary>
    public Task ForgetSnapshotsAsync( IReadOnlyList< string > snapshotIds, CancellationToken cancellationToken )
        => snapshotIds .Count == 0
               ? Task .CompletedTask
               : Run( Common( [ "forget", .. snapshotIds ] ), cancellationToken, "Forgetting snapshots" );
}

// ────────────────────────────── support ────────────────────────────────

public sealed partial class ResticRepository
{
    /// <summary>
    /// A command that failed on a repository lock is not failed at once: stale
    /// locks are cleared with <c>unlock</c> and the command is retried once.
    /// </summary>
    private async Task< ResticResult > RunWithUnlockAsync( Func< Task< ResticResult > > command, CancellationToken cancellation_token )
    {
        // First attempt; any result except a lock failure is returned unchanged, whether it
        // succeeded or failed.
        ResticResult result = await command() .ConfigureAwait( false );

        // Exit code 11 means restic could not get the repository lock within the --retry-lock
        // wait.
        if ( result .ExitCode != 11 ) // not a lock failure
            return result;

        // `unlock` removes only locks that are not actually held.
        ResticResult unlock = await runner .RunAsync( [ "--repo", Path, "--json", "unlock" ], new( passphrase(), null ), cancellation_token ) .ConfigureAwait( false );

        // If unlock fails, the original lock failure is returned, not the unlock result. The retry
        // happens once, and its result is returned as is, even if it is exit code 11 again.
        return unlock .Succeeded
                   ? await command() .ConfigureAwait( false )
                   : result;
    }


    /// <summary>
    /// Builds a fresh environment for each call and reads the passphrase anew; no second-repository
    /// passphrase is set.
    /// </summary>
    private ResticEnvironment Environment() => new( passphrase(), null );


    /// <summary>
    /// Combines the unlock retry with throwing on failure, so callers only ever get a successful
    /// result, with what used as the message prefix.
    /// </summary>
    private async Task< ResticResult > Run( IReadOnlyList< string > arguments, CancellationToken cancellation_token, string what )
    {
        ResticResult result = await RunWithUnlockAsync( () => runner .RunAsync( arguments, Environment(), cancellation_token ), cancellation_token ).ConfigureAwait( false );

        if ( !result .Succeeded )
            throw ResticException .From( what, result .ExitCode, result .StandardError );

        return result;
    }
}
