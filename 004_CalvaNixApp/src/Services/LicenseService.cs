using CalvaNix.App.Infrastructure;
using CalvaNix.Core;
using CalvaNix.Core.Licensing;
using CalvaNix.Core.Model;
using CalvaNix.Core.Secrets;
using CalvaNix.Core.Settings;

namespace CalvaNix.App.Services;

/// <summary>What you have in this program, and whether that is full or a taster — kept in one place.</summary>
/// <remarks><para>It holds the verifier, settings and catalogue, and the date to count trial days against;
/// the check, the secret that holds the key text, and what holds between starts all sit behind this one.</para>
/// <para>The check is local (<see cref="LicenseVerifier"/>). What <see cref="Count"/> and <see cref="Admit"/>
/// count is the enabled sites and the Servers.</para></remarks>
public sealed class LicenseService : ILicenseService
{
    /// <summary>The licence that builds covered by <see cref="BetaBuild"/> come with.</summary>
    private const string BuiltInKey = "<built-in beta licence key>";

    private readonly ISecretStore _secrets;
    private readonly SettingsStore _settings;
    private readonly BackupCatalogStore _catalog;
    private readonly LicenseVerifier _verifier;
    private readonly Func<DateOnly> _today;
    private readonly DateOnly _buildReleased;
    private readonly Version _appVersion;

    /// <summary>What is here, verified once. Until then it is null; after <see cref="Remove"/> it is null again.</summary>
    private License? _license;

    /// <summary>The licence that comes with the copy such that it does, answered once — nothing in it can change in a running copy.</summary>
    private License? _builtIn;

    /// <summary>The text this answer is for, so an answer the settings window showed is the one this says.</summary>
    private string? _keyText;

    /// <summary>Whether <see cref="_license"/> has been read and checked already.</summary>
    private bool _loaded;

    /// <summary>Guards <see cref="_loaded"/>, <see cref="_license"/> and <see cref="_keyText"/>.</summary>
    private readonly object _gate = new();

    /// <param name="secrets">What holds the key text between starts.</param>
    /// <param name="settings">The settings store, so the licence details are written with the rest of what we hold.</param>
    /// <param name="catalog">The connections and their sites — what a Server can cover is counted out of these, not a separate number.</param>
    /// <param name="today">The date to count a taster's days against (today); settable for tests.</param>
    /// <param name="buildReleased">When this copy was made; <see cref="ReleaseInfo.ReleaseDate"/> by default.</param>
    /// <param name="appVersion">The version of this copy; settable for tests.</param>
    public LicenseService(ISecretStore secrets, SettingsStore settings, BackupCatalogStore catalog,
        LicenseVerifier? verifier = null, Func<DateOnly>? today = null,
        DateOnly? buildReleased = null, Version? appVersion = null)
    {
        _secrets = secrets;
        _settings = settings;
        _catalog = catalog;
        _verifier = verifier ?? LicenseVerifier.Production;
        _today = today ?? (() => DateOnly.FromDateTime(DateTime.Today));
        _buildReleased = buildReleased ?? ReleaseInfo.ReleaseDate;
        _appVersion = appVersion ?? Version.Parse(ReleaseInfo.Version);
    }

    /// <summary>See <see cref="ILicenseService.Changed"/>.</summary>
    public event EventHandler? Changed;

    /// <summary>See <see cref="ILicenseService.State"/>.</summary>
    public LicenseState State
    {
        get
        {
            // Load runs before the built-in licence is read, because the built-in licence is
            // filled in only there; with no entered licence the built-in one, if any, decides the
            // state as a trial.
            Load();
            return _license is null
                ? LicenseState.Decide(_builtIn, _today(), _buildReleased, _builtIn is not null)
                : LicenseState.Decide(_license, _today(), _buildReleased, builtIn: false);
        }
    }

    /// <summary>See <see cref="ILicenseService.KeyText"/>.</summary>
    public string? KeyText
    {
        get { Load(); return _keyText; }
    }

    /// <summary>See <see cref="ILicenseService.Enter"/>.</summary>
    public LicenseCheck Enter(string keyText)
    {
        var check = _verifier.Check(keyText);
        if (!check.Ok) return check;

        // The verifier has already accepted the text, so the parse is taken to succeed; the key is
        // stored in its formatted form so later starts read back the same text.
        var parts = LicenseKey.Parse(keyText, out _);
        var formatted = LicenseKey.Format(parts!.Payload, parts.Signature);
        // The secret and the fields change together under the gate, so a reader never sees a new
        // licence with old key text.
        lock (_gate)
        {
            _secrets.Set(CredentialRef.License, formatted);
            _license = check.License;
            _keyText = formatted;
            // Marking it loaded stops a later Load from reading the secret again and overwriting
            // the licence that was just entered.
            _loaded = true;
        }
        // The settings and catalogue are touched outside the gate, so their own locking never
        // nests inside this one.
        _settings.Update(s => s with { License = LicenseSettings.From(check.License, DateTimeOffset.Now) });
        // This must come after the licence is set, because the room it finds depends on the new
        // State.
        BringBackLeftOut();
        Changed?.Invoke(this, EventArgs.Empty);
        return check;
    }

    /// <summary>See <see cref="ILicenseService.Remove"/>.</summary>
    public void Remove()
    {
        lock (_gate)
        {
            _secrets.Remove(CredentialRef.License);
            _license = null;
            _keyText = null;
            // Loaded stays true so the removed key is not read back; the built-in licence, if any,
            // then decides the state.
            _loaded = true;
        }
        _settings.Update(s => s with { License = new() });
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>See <see cref="ILicenseService.Count"/>.</summary>
    public int Count() => LicenseLimits.Count(_catalog.Sites, _catalog.Servers);

    /// <summary>See <see cref="ILicenseService.Allowance"/>.</summary>
    public int? Allowance(Guid? connectionId)
    {
        if (State.SiteLimit is not { } limit) return null;
        // With no connection given every site and Server counts; otherwise those of that
        // connection are left out. Disabled sites never count, while every Server does.
        var fromOtherConnections = _catalog.Sites.Count(s => s.Enabled && (connectionId is not { } c || s.ConnectionId != c))
                                 + _catalog.Servers.Count(s => connectionId is not { } c || s.ConnectionId != c);
        // A limit of 5 with 7 sites and Servers taken elsewhere gives 0, not -2.
        return Math.Max(0, limit - fromOtherConnections);
    }

    /// <summary>See <see cref="ILicenseService.CoveredSites"/>.</summary>
    public IReadOnlySet<Guid>? CoveredSites(Guid connectionId)
    {
        if (Allowance(connectionId) is not { } allowance) return null;
        // Name order decides which enabled sites are covered when there is not room for all; with
        // an allowance of 2, sites "a", "B" and "c" leave "c" out.
        return _catalog.SitesFor(connectionId).Where(s => s.Enabled)
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .Take(allowance)
            .Select(s => s.Id)
            .ToHashSet();
    }

    /// <summary>See <see cref="ILicenseService.Admit"/>.</summary>
    public Site Admit(Site site, out string? line)
    {
        ArgumentNullException.ThrowIfNull(site);
        line = null;
        // A disabled site takes no room, so it is passed back unchanged.
        if (!site.Enabled) return site;
        var state = State;
        // The site itself is left out of the count, so saving an already-enabled site again does
        // not count it twice.
        var countOtherwise = _catalog.Sites.Count(s => s.Enabled && s.Id != site.Id) + _catalog.Servers.Count;
        if (state.Allows(countOtherwise + 1)) return site;
        line = LicenseWords.NotCovered(state);
        // The flag marks sites turned off for lack of room, so BringBackLeftOut can tell them from
        // sites turned off on purpose.
        return site with { Enabled = false, LeftOutByLicence = true };
    }

    /// <summary>Turns back on the sites that were left out only because the copy covered no more.</summary>
    /// <remarks>They are taken back in name order, and only as many as the copy now has room for; sites that
    /// were turned off on purpose are not touched.</remarks>
    private void BringBackLeftOut()
    {
        var left = _catalog.Sites
            .Where(s => s.LeftOutByLicence && !s.Enabled)
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (left.Count == 0) return;
        // With no limit every left-out site comes back; a limit below the current count gives no
        // room at all.
        var room = State.SiteLimit is { } limit ? Math.Max(0, limit - Count()) : left.Count;
        if (room == 0) return;
        _catalog.UpsertSites(left.Take(room).Select(s => s with { Enabled = true, LeftOutByLicence = false }));
    }

    /// <summary>Reads the copy in use once, and only once; decides nothing beyond whether it was read.</summary>
    private void Load()
    {
        lock (_gate)
        {
            if (_loaded) return;
            _loaded = true;
            // The built-in licence is read only for builds BetaBuild covers; otherwise it stays
            // null and a missing licence has no trial.
            if (BetaBuild.AppliesTo(_appVersion))
            {
                var built = _verifier.Check(BuiltInKey);
                _builtIn = built.Ok ? built.License : null;
            }
            var text = _secrets.Get(CredentialRef.License);
            if (text is null) return;
            var check = _verifier.Check(text);
            // Key text that fails the check is ignored, leaving no licence and no key text.
            if (check.Ok) { _license = check.License; _keyText = text; }
        }
    }
}
