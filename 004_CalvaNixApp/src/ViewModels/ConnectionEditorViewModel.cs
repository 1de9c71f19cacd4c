/*
 * This view model backs a form that creates or edits a connection profile. Load copies an existing
 * profile into bindable fields. Build validates those fields and returns a new profile record,
 * made as a with-copy of the loaded profile or of one reused draft. TestAsync builds the profile,
 * writes its secrets, opens file-system and exec connections and probes them. The probe result is
 * kept and folded into later Build calls. Change handlers for Kind and FtpsMode reset a default
 * port and force password auth for non-SFTP kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaNix.Core.Model;
using CalvaNix.Core.Secrets;
using CalvaNix.Transport;
using CalvaNix.Transport.Probe;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.ViewModels
{
    public sealed partial class ConnectionEditorViewModel : ObservableObject
    {
        private readonly ISecretStore _secrets;
        private readonly IConnectionFactory _connections;
        private readonly CapabilityProbe _probe;
        private readonly ILogger<ConnectionEditorViewModel> _logger;
        /// <summary>
        /// The profile passed to Load; null marks a new profile, which drives IsNew and whether a
        /// password is required.
        /// </summary>
        private ConnectionProfile? _original;
        /// <summary>
        /// Lazily created baseline for a new profile, reset by every Load so each editing session
        /// gets its own.
        /// </summary>
        private ConnectionProfile? _draft;
        /// <summary>
        /// Set only by a successful TestAsync; when present, Build takes capabilities and shortcuts
        /// from it instead of from the baseline.
        /// </summary>
        private ProbeReport? _lastProbe;

        [ObservableProperty] private string _name = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSftp), nameof(IsFtps), nameof(DefaultPortText))]
        private ConnectionKind _kind = ConnectionKind.Sftp;

        [ObservableProperty] private string _host = string.Empty;
        /// <summary>
        /// Starts at the SFTP default to match the initial Kind; the change handlers treat 22, 21
        /// and 990 as untouched defaults.
        /// </summary>
        [ObservableProperty] private string _portText = "22";
        [ObservableProperty] private string _username = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(UsesPassword), nameof(UsesKey))]
        private AuthMethod _auth = AuthMethod.Password;

        [ObservableProperty] private string _privateKeyPath = string.Empty;
        [ObservableProperty] private FtpsMode _ftpsMode = FtpsMode.Explicit;
        [ObservableProperty] private string _initialRemotePath = string.Empty;
        [ObservableProperty] private string _initialLocalPath = string.Empty;

        /// <summary>
        /// Not observable; an empty value means no password was typed, which StoreSecrets treats as
        /// leaving the stored one alone.
        /// </summary>
        public string Password { get; set; } = string.Empty;
        public string KeyPassphrase { get; set; } = string.Empty;

        [ObservableProperty] private bool _isTesting;
        [ObservableProperty] private string? _testResult;
        [ObservableProperty] private bool _testSucceeded;
        [ObservableProperty] private string? _validationMessage;

        public ConnectionEditorViewModel(ISecretStore secrets, IConnectionFactory connections, CapabilityProbe probe, ILogger<ConnectionEditorViewModel> logger)
        {
            _secrets = secrets;
            _connections = connections;
            _probe = probe;
            _logger = logger;
        }

        /// <summary>
        /// Changed only by Load and StoreSecrets, which raise its change notification by hand
        /// because it is not a generated property.
        /// </summary>
        public bool PasswordIsSaved { get; private set; }

        public bool IsNew => _original is null;
        public bool IsSftp => Kind == ConnectionKind.Sftp;
        public bool IsFtps => Kind == ConnectionKind.Ftps;
        /// <summary>
        /// Any non-SFTP kind counts as password auth whatever Auth holds, since key auth is offered
        /// only for SFTP.
        /// </summary>
        public bool UsesPassword => Auth == AuthMethod.Password || !IsSftp;
        public bool UsesKey => IsSftp && Auth == AuthMethod.PrivateKey;

        /// <summary>
        /// Formatted with the invariant culture so the text compares equal to the literal port
        /// strings checked in the change handlers.
        /// </summary>
        public string DefaultPortText => ConnectionProfile.DefaultPort(Kind, FtpsMode).ToString(System.Globalization.CultureInfo.InvariantCulture);

        public void Load(ConnectionProfile? profile)
        {
            _original = profile;
            _draft = null;
            if (profile is null) return;

            Name = profile.Name;
            // Setting Kind runs OnKindChanged, which may rewrite PortText, so PortText is assigned
            // after it to keep the profile's port.
            Kind = profile.Kind;
            Host = profile.Host;
            PortText = profile.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Username = profile.Username;
            Auth = profile.Auth;
            PrivateKeyPath = profile.PrivateKeyPath ?? string.Empty;
            FtpsMode = profile.FtpsMode;
            InitialRemotePath = profile.InitialRemotePath ?? string.Empty;
            InitialLocalPath = profile.InitialLocalPath ?? string.Empty;
            PasswordIsSaved = _secrets.Contains(profile.PasswordRef);
            // IsNew depends on _original, which has no generated notification, so both are raised
            // explicitly.
            OnPropertyChanged(nameof(PasswordIsSaved));
            OnPropertyChanged(nameof(IsNew));
        }

        /// <summary>
        /// Returns null at the first failed check, in the order host, username, port, key path,
        /// password, leaving that check's text in ValidationMessage.
        /// </summary>
        public ConnectionProfile? Build()
        {
            ValidationMessage = null;

            if (string.IsNullOrWhiteSpace(Host)) { ValidationMessage = "Host is required."; return null; }
            if (string.IsNullOrWhiteSpace(Username)) { ValidationMessage = "Username is required."; return null; }
            // Rejects non-numbers and out-of-range values, such as "abc", "0" or "70000".
            if (!int.TryParse(PortText, out var port) || port is < 1 or > 65535) { ValidationMessage = "Port must be between 1 and 65535."; return null; }

            // Non-SFTP kinds are always saved with password auth, even if Auth still holds
            // PrivateKey.
            var auth = IsSftp ? Auth : AuthMethod.Password;
            if (auth == AuthMethod.PrivateKey && string.IsNullOrWhiteSpace(PrivateKeyPath)) { ValidationMessage = "Choose the private key file."; return null; }
            // A password is demanded only for a new profile; an edit with an empty Password keeps
            // whatever the store already holds.
            if (auth == AuthMethod.Password && IsNew && string.IsNullOrEmpty(Password)) { ValidationMessage = "Enter the password."; return null; }

            // Editing starts from the loaded profile, so any field not set below (the secret refs,
            // for example) carries over through the with-copy. A new profile keeps one draft, so
            // every Build of it shares its Id.
            var baseline = _original ?? (_draft ??= new ConnectionProfile { Name = string.Empty, Host = string.Empty, Username = string.Empty });
            // Name falls back to the trimmed host, so Name "  " with Host " files " gives "files".
            // LoginRefusedAt is cleared only after a successful test.
            return baseline with
            {
                Name = string.IsNullOrWhiteSpace(Name) ? Host.Trim() : Name.Trim(),
                Kind = Kind,
                Host = Host.Trim(),
                Port = port,
                Username = Username.Trim(),
                Auth = auth,
                PrivateKeyPath = auth == AuthMethod.PrivateKey ? PrivateKeyPath.Trim() : null,
                FtpsMode = FtpsMode,
                InitialRemotePath = string.IsNullOrWhiteSpace(InitialRemotePath) ? null : InitialRemotePath.Trim(),
                InitialLocalPath = string.IsNullOrWhiteSpace(InitialLocalPath) ? null : InitialLocalPath.Trim(),
                Capabilities = _lastProbe?.Capabilities ?? baseline.Capabilities,
                Shortcuts = MergeShortcuts(baseline.Shortcuts, _lastProbe?.Shortcuts),
                LoginRefusedAt = TestSucceeded ? null : baseline.LoginRefusedAt
            };
        }

        /// <summary>
        /// Empty fields leave the store untouched, so saving an edit without retyping keeps the
        /// saved secrets.
        /// </summary>
        public void StoreSecrets(ConnectionProfile profile)
        {
            if (!string.IsNullOrEmpty(Password))
            {
                _secrets.Set(profile.PasswordRef, Password);
                PasswordIsSaved = true;
                OnPropertyChanged(nameof(PasswordIsSaved));
            }
            if (!string.IsNullOrEmpty(KeyPassphrase))
                _secrets.Set(profile.KeyPassphraseRef, KeyPassphrase);
        }

        /// <summary>
        /// Removes both secrets only for a new profile; an existing profile's stored secrets are
        /// kept.
        /// </summary>
        public void DiscardSecretsIfNew(ConnectionProfile profile)
        {
            if (!IsNew)
                return;
            _secrets.Remove(profile.PasswordRef);
            _secrets.Remove(profile.KeyPassphraseRef);
        }

        [RelayCommand]
        private async Task TestAsync()
        {
            // A validation failure ends the test before any status or secret is changed.
            var profile = Build();
            if (profile is null) return;

            IsTesting = true;
            TestSucceeded = false;
            TestResult = "Connecting…";

            // Secrets go into the store under the built profile's refs before connecting and stay
            // there if the test fails.
            StoreSecrets(profile);

            try
            {
                // Both connections use CancellationToken.None, so the test cannot be cancelled,
                // and both are disposed when the try block exits.
                await using var fs = await _connections.OpenFileSystemAsync(profile, CancellationToken.None);
                TestResult = "Connected. Probing capabilities…";

                await using var exec = await _connections.OpenExecAsync(profile, CancellationToken.None);
                // On failure _lastProbe keeps its earlier value, if there is one.
                _lastProbe = await _probe.ProbeAsync(fs, exec, CancellationToken.None);
                TestResult = Describe(_lastProbe, fs.Scheme);
                TestSucceeded = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation exceptions are not caught here. Others become a short line for the
                // user, and the technical text goes only to the log.
                var plain = Infrastructure.PlainError.From(ex);
                TestResult = plain.Line;
                _logger.LogWarning("Test connection to {Host} failed: {Technical}", profile.Host, plain.Technical);
            }
            finally
            {
                // Clears the busy flag on every exit path, including failures.
                IsTesting = false;
            }
        }

        /// <summary>
        /// Joins one line per finding with the platform newline. The system line appears only when
        /// uname output exists, and probe notes are appended last.
        /// </summary>
        private static string Describe(ProbeReport report, string scheme)
        {
            var c = report.Capabilities;
            var lines = new List<string>
            {
                $"Connected over {scheme.ToUpperInvariant()}.",
                $"Shell access: {(c.Exec ? "yes" : "no")}",
                $"Home: {c.HomeDirectory}",
            };
            if (c.Uname is not null)
                lines.Add($"System: {c.Uname}");
            lines.Add(c.Tools.Count == 0 ? "Tools: none found" : "Tools: " + string.Join(", ", c.Tools));
            lines.Add(c.CanDumpMariaDb ? "Database dumps: server-side (passwords never leave the server)" : "Database dumps: no dump binary found; the tunnel method will be used");
            lines.Add(report.Shortcuts.Count > 0
                ? $"Sites found under ~/domains: {report.Shortcuts.Count}. They will appear in the Sites tree."
                : "No ~/domains layout detected.");
            lines.AddRange(report.Notes.Select(n => "Note: " + n));
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Keeps manual shortcuts, drops previously detected ones and appends newly detected ones
        /// whose Path no manual entry has. With manual /a and detected /a and /c, the result is /a
        /// (manual) then /c.
        /// </summary>
        private static IReadOnlyList<RemoteShortcut> MergeShortcuts(IReadOnlyList<RemoteShortcut> existing, IReadOnlyList<RemoteShortcut>? detected)
        {
            if (detected is null)
                return existing;
            var manual = existing.Where(s => s.Source == ShortcutSource.Manual).ToList();
            var merged = new List<RemoteShortcut>(manual);
            merged.AddRange(detected.Where(d => manual.All(m => m.Path != d.Path)));
            return merged;
        }

        partial void OnKindChanged(ConnectionKind value)
        {
            // A custom port such as 2222 is kept. Switching from Sftp to Ftp with "22" replaces it
            // with the Ftp default.
            if (PortText is "22" or "21" or "990")
                PortText = DefaultPortText;
            // Forcing Password here raises UsesPassword and UsesKey through the Auth property.
            if (!IsSftp)
                Auth = AuthMethod.Password;
        }

        partial void OnFtpsModeChanged(FtpsMode value)
        {
            // Only the FTP-family defaults are checked, because the mode changes only the FTPS
            // default port.
            if (PortText is "21" or "990")
                PortText = DefaultPortText;
        }

        /// <summary>
        /// Option lists for the form's pickers; Ftp has no matching Is property.
        /// </summary>
        public static IReadOnlyList<ConnectionKind> Kinds { get; } = new[] { ConnectionKind.Sftp, ConnectionKind.Ftp, ConnectionKind.Ftps };
        public static IReadOnlyList<AuthMethod> AuthMethods { get; } = new[] { AuthMethod.Password, AuthMethod.PrivateKey };
        public static IReadOnlyList<FtpsMode> FtpsModes { get; } = new[] { FtpsMode.Explicit, FtpsMode.Implicit };
    }
}
