using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;

using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Services;

/// <summary>
/// Runs connections headless and exits, so it can run under Task Scheduler with no UI created
/// It runs in the foreground so the task's last-run result is the backup's exit code
/// </summary>
public sealed class HeadlessRunner
{
    /// <summary>
    /// The exit codes: 0 a clean run, 1 an incomplete run, 2 a failure,
    /// 3 an unknown connection, 4 busy
    /// </summary>
    public const int ExitOk = 0;
    /// <summary>
    /// These values are what Task Scheduler shows as the last-run result, so changing them changes
    /// what people watching the task see.
    /// </summary>
    public const int ExitProblems = 1;
    public const int ExitFailed = 2;
    public const int ExitUnknownConnection = 3;
    public const int ExitBusy = 4;

    private readonly IBackupService _backups;
    private readonly ProfileStore _profiles;
    private readonly ILogger<HeadlessRunner> _logger;
    private readonly TimeSpan _idlePoll;

    /// <summary>
    /// A one-second poll in normal use; the second constructor lets a shorter interval be passed
    /// in.
    /// </summary>
    public HeadlessRunner(IBackupService backups, ProfileStore profiles, ILogger<HeadlessRunner> logger)
        : this(backups, profiles, logger, TimeSpan.FromSeconds(1)) { }

    public HeadlessRunner(IBackupService backups, ProfileStore profiles, ILogger<HeadlessRunner> logger, TimeSpan idlePoll)
    {
        _backups = backups;
        _profiles = profiles;
        _logger = logger;
        _idlePoll = idlePoll;
    }

    /// <summary>The names after --backup; other arguments are ignored</summary>
    public static IReadOnlyList<string> ParseArguments(IReadOnlyList<string> args)
    {
        var names = new List<string>();
        for (var i = 0; i < args.Count; i++)
        {
            // A trailing --backup with no name after it is dropped; "--BACKUP a --backup b" gives
            // ["a", "b"].
            if (string.Equals(args[i], "--backup", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Count)
            {
                // The pre-increment consumes the name, so a name that is itself "--backup" is not
                // read as a flag.
                names.Add(args[++i]);
            }
        }

        return names;
    }

    /// <summary>
    /// A null status, from no outcome at all, counts as a failure, like any status other than
    /// Completed or CompletedWithProblems.
    /// </summary>
    public static int ExitCodeFor(RunStatus? status) => status switch
    {
        RunStatus.Completed => ExitOk,
        RunStatus.CompletedWithProblems => ExitProblems,
        _ => ExitFailed,
    };

    /// <summary>Runs each connection in turn and returns the worst exit code</summary>
    public async Task<int> RunAsync(IReadOnlyList<string> names, int attempt = 1)
    {
        var worst = ExitOk;
        foreach (var name in names)
        {
            // Names match ignoring case, and the first match wins when two profiles differ only in
            // case.
            var profile = _profiles.All.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (profile is null)
            {
                _logger.LogError("Headless: no connection named '{Name}'", name);
                // An unknown name does not stop the rest; the worst code is kept, so one unknown
                // name with clean runs exits 3.
                worst = Math.Max(worst, ExitUnknownConnection);
                continue;
            }

            await WaitForIdleAsync(); // a backup already running is never walked over with a second one

            _logger.LogInformation("Headless backup of {Name} starting", profile.Name);
            var outcome = await _backups.BackUpAsync(profile, null, false, attempt);
            var code = ExitCodeFor(outcome?.Status);
            _logger.LogInformation("Headless backup of {Name}: {Status} {Summary}{Reason} (exit {Code})",
                profile.Name, outcome?.Status, outcome?.Summary, outcome?.Reason is null ? string.Empty : " · " + outcome.Reason, code);
            // Max works because the codes rise with severity: a 1 and a 2 exit 2.
            worst = Math.Max(worst, code);
        }

        return worst;
    }

    private async Task WaitForIdleAsync()
    {
        var said = false;
        // IsRunning is polled with no timeout, so this waits as long as the other backup runs.
        while (_backups.IsRunning)
        {
            // Logs once per wait rather than once per poll.
            if (!said)
            {
                _logger.LogInformation("Headless: a backup is already running; waiting for it to finish");
                said = true;
            }

            await Task.Delay(_idlePoll);
        }
    }
}
