using CalvaNix.Core.Settings;
using CalvaNix.Core.Update;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Services;

/// <summary>
/// Checks version.json on the website for a newer app.
///
/// The check is silent. A request goes out to the website over HTTPS, and that is all it is allowed to say about the
/// user: there is no cookie, no header that identifies anyone, and the answer is never logged with anything attached to it
/// It can be switched off in Settings -> Updates.
///
/// Nothing here downloads, replaces the app, or restarts it.
/// </summary>
public sealed class UpdateCheckService : IDisposable
{
    /// <summary>
    /// How often the service wakes to ask whether a check is due. The check interval itself lives in UpdateCheck; this just
    /// bounds how stale the decision can be, and it is far shorter because the app can stay open for days and a machine that
    /// was asleep across a due date should be caught on the same afternoon.
    /// </summary>
    public static readonly TimeSpan WakeInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// Settle this long before the first check, so launching has nothing artificial in its path and a network that comes
    /// back after a resume does not race the UI coming up.
    /// </summary>
    public static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(30);

    private readonly SettingsStore _settings;
    private readonly HttpClient _http;
    private readonly Func<DateTimeOffset> _clock;
    private readonly ILogger<UpdateCheckService> _logger;
    private readonly Func<DateOnly?>? _updatesUntil;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private System.Threading.Timer? _timer;
    private string? _announced;

    public DateOnly? UpdatesUntil => _updatesUntil?.Invoke();

    /// <summary>True when the site's current version is still one the user holds (CR-0071).</summary>
    public bool Covers(UpdateInfo info) => Core.Update.UpdateCheck.Covers(info, UpdatesUntil);

    /// <summary>The banner text for the site's current version (CR-0071).</summary>
    public string? BannerFor(UpdateInfo info) => Core.Update.UpdateCheck.BannerText(info, UpdatesUntil);

    public UpdateCheckService(SettingsStore settings, ILogger<UpdateCheckService> logger, Func<DateOnly?>? updatesUntil = null)
        : this(settings, new HttpClient { Timeout = Core.Update.UpdateCheck.Timeout }, () => DateTimeOffset.Now, logger,
               updatesUntil)
    { }

    public UpdateCheckService(SettingsStore settings, HttpClient http, Func<DateTimeOffset> clock,
                              ILogger<UpdateCheckService> logger, Func<DateOnly?>? updatesUntil = null)
    {
        _settings = settings;
        _http = http;
        _clock = clock;
        _logger = logger;
        _updatesUntil = updatesUntil;
    }

    /// <summary>
    /// Raised once per version number, when a check finds one the user has not dismissed.
    /// </summary>
    public event EventHandler<UpdateInfo>? Available;

    /// <summary>The version the running exe was built as.</summary>
    public static Version CurrentVersion =>
        Core.Update.UpdateCheck.Normalize(typeof(UpdateCheckService).Assembly.GetName().Version ?? new Version(0, 0, 0));

    /// <summary>
    /// What the last check learned about the site's latest release, whether or not it counts as an update. Persisted by the
    /// settings store under Updates.Latest*, so it survives a restart and a check that failed this time still has an answer
    /// to give.
    /// </summary>
    public UpdateInfo? Latest
    {
        get
        {
            var current = _settings.Current.Updates;
            if (current.LatestVersion is null || current.LatestUrl is null) return null;
            if (!Version.TryParse(current.LatestVersion, out _)) return null;     // a bad Settings.json is not a new version
            return new UpdateInfo(Core.Update.UpdateCheck.Normalize(Version.Parse(current.LatestVersion)), current.LatestUrl, null, current.LatestPublished);
        }
    }

    /// <summary>
    /// The newest version if the user should be told about it, otherwise null. Newer than this build, and not the version
    /// they clicked Not now on. With checking off this is always null even when the stored latest version says otherwise,
    /// so the banner and the tray item disappear when the user turns checking off; the stored answer is kept underneath and
    /// comes back the moment the check is switched on.
    /// </summary>
    public UpdateInfo? Pending
    {
        get
        {
            var current = _settings.Current.Updates;
            var latest = Latest;
            if (!current.Check || latest is null) return null;
            if (!UpdateCheck.IsNewer(CurrentVersion, latest.Version)) return null;
            if (string.Equals(current.DismissedVersion, latest.VersionText, StringComparison.Ordinal)) return null;
            return latest;
        }
    }

    public string StatusText
    {
        get
        {
            var current = _settings.Current.Updates;
            return UpdateCheck.Describe(CurrentVersion, Latest, current.LastCheckedAt, current.Check, UpdatesUntil);
        }
    }

    public void Start()
    {
        // A second Start is a no-op, so there is never more than one timer.
        if (_timer is not null) return;
        // The timer's task is discarded. CheckAsync(false) still honours the switch and the
        // interval, so an hourly wake usually returns without a request. The first wake comes
        // after FirstCheckDelay, then one every WakeInterval.
        _timer = new System.Threading.Timer(_ => _ = CheckAsync(false), null, FirstCheckDelay, WakeInterval);
    }

    /// <summary>
    /// Decide whether a check is due and, if so, make it. Safe to call while one is already running (it waits), and safe to
    /// call at any rate -- the interval gate is what keeps the site's traffic down, not the caller.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync(bool force, CancellationToken cancellationToken = default)
    {
        var settings = _settings.Current.Updates;
        // force bypasses the Settings switch, so an explicit check works even with checking turned
        // off.
        if (!settings.Check && !force) return null;

        var now = _clock();
        // When checking is on but not yet due, this answers from the stored result without
        // touching the network and without raising Available.
        if (!force && !UpdateCheck.IsDue(settings.LastCheckedAt, now)) return Latest;

        // The due test runs before the gate, so a caller that waited here still makes its own
        // request once the gate opens.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            UpdateInfo? info = null;
            try
            {
                // No custom headers and no User-Agent identifying the app.
                using var request = new HttpRequestMessage(HttpMethod.Get, "https://updates.example/version.json");
                using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    info = UpdateCheck.Parse(json);
                    if (info is null)
                        _logger.LogWarning("The version file on the website could not be read");
                }
                else _logger.LogInformation("Version check: the website answered {Status}", (int)response.StatusCode);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException)
            {
                // Only network, timeout, cancellation and IO failures end up here. A cancelled
                // caller token also lands here, so the run still goes on to record LastCheckedAt.
                _logger.LogInformation("Version check skipped: {Reason}", ex.Message);
            }

            // LastCheckedAt moves to now even when the request failed, so a site that is down is
            // asked at most once per interval rather than on every hourly wake.
            _settings.Update(s => s with
            {
                Updates = (s.Updates ?? new UpdateSettings()) with
                {
                    LastCheckedAt = now,
                    LatestVersion = info?.VersionText ?? s.Updates?.LatestVersion,   // a failed check keeps the last answer
                    LatestUrl = info?.Url ?? s.Updates?.LatestUrl,
                    LatestPublished = info?.Published ?? s.Updates?.LatestPublished,
                },
            });

            var pending = Pending;
            // _announced lives only in memory, so after a restart the same pending version is
            // announced once more. Dismissed versions never reach this point because Pending
            // filters them.
            if (pending is not null && !string.Equals(_announced, pending.VersionText, StringComparison.Ordinal))
            {
                _announced = pending.VersionText;
                _logger.LogInformation("A newer version is available: {Version}", pending.VersionText);
                Available?.Invoke(this, pending);
            }

            // A successful check returns what the site said, even when it is not newer. A failed
            // one returns the stored answer, which may be null.
            return info ?? Latest;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Not now: hide the banner and the tray item for this version. The next release brings them back.</summary>
    public void Dismiss(UpdateInfo info)
    {
        _settings.Update(s => s with { Updates = (s.Updates ?? new UpdateSettings()) with { DismissedVersion = info.VersionText } });
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
        // The HttpClient is disposed here even when it was passed in, so a caller must not share
        // one with anything that outlives this service.
        _http.Dispose();
        _gate.Dispose();
    }
}
