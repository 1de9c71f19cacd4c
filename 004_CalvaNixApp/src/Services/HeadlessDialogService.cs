/*
 * Implements the dialog interface for a run with no user, so every method returns at once with a
 * fixed answer. Most prompts resolve to false, null, an empty list, Skip or Closed, and no caller
 * waits on input. Only host-key changes, confirmations, errors, discovery and repository setup
 * write to the log. The logger is the only state, so calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using CalvaNix.App.ViewModels;
using CalvaNix.App.Wizard;
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Sync.Engine;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Transport.Transfers;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Services;

/// <summary>
/// A run with no one to ask. A destructive question is declined, other confirmations go ahead,
/// every other question gets no answer, and errors are logged
/// </summary>
public sealed class HeadlessDialogService : IDialogService
{
    private readonly ILogger<HeadlessDialogService> _logger;

    public HeadlessDialogService(ILogger<HeadlessDialogService> logger) => _logger = logger;

    public Task<ConnectionProfile?> EditConnectionAsync(ConnectionProfile? existing) => Task.FromResult<ConnectionProfile?>(null);

    public Task<bool> ConfirmHostKeyChangeAsync(HostKeyChangedException exception)
    {
        // Host and port go to the error log so a scheduled run's log shows why the connection
        // stopped, and false refuses the changed key.
        _logger.LogError("Host key changed for {Host}:{Port}; a headless run never trusts a new key", exception.Host, exception.Port);
        return Task.FromResult(false);
    }

    public Task<bool> ConfirmAsync(string title, string message, string confirmText = "OK", string? detail = null, bool destructive = false)
    {
        // The logged answer matches the return value. Destructive true logs "no" and returns
        // false. Destructive false with confirmText "Upload" logs "Upload" and returns true.
        // Detail is never logged.
        _logger.LogInformation("Headless: {Title}: {Message} -> {Answer}", title, message, destructive ? "no" : confirmText);

        return Task.FromResult(!destructive); // a destructive question defaults to no
    }

    /// <summary>
    /// Skip is returned for every prompt, whatever the prompt holds.
    /// </summary>
    public Task<OverwriteDecision> AskOverwriteAsync(OverwritePrompt prompt) => Task.FromResult(OverwriteDecision.Skip);

    /// <summary>
    /// The validate callback is never invoked, since no text is ever entered.
    /// </summary>
    public Task<string?> PromptTextAsync(string title, string label, string? initial, string okText, Func<string, string?>? validate, int selectLength = -1) => Task.FromResult<string?>(null);

    public Task<int?> AskPermissionsAsync(string targetDescription, int initialMode) => Task.FromResult<int?>(null);

    public Task ShowErrorAsync(string title, string message)
    {
        _logger.LogError("Headless: {Title}: {Message}", title, message);
        return Task.CompletedTask;
    }

    public Task ShowErrorAsync(string title, Exception exception, string? context = null)
    {
        // PlainError.From splits the exception into a plain Line and a Technical part, and both
        // are logged.
        var plain = Infrastructure.PlainError.From(exception);
        // A context gets a trailing space, so context "Upload" and Line "Disk full" log as "Upload
        // Disk full". A null context adds nothing.
        _logger.LogError("Headless: {Title}: {Context}{Line} ({Technical})", title, context is null ? string.Empty : context + " ", plain.Line, plain.Technical);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The empty collection expression means nothing is imported.
    /// </summary>
    public Task<IReadOnlyList<ConnectionProfile>> ImportSshConfigAsync() => Task.FromResult<IReadOnlyList<ConnectionProfile>>([]);

    public Task<AppSettings?> ShowSettingsAsync() => Task.FromResult<AppSettings?>(null);

    public Task ShowProbeReportAsync(ConnectionProfile profile) => Task.CompletedTask;

    public Task<bool> ShowDiscoveryAsync(DiscoveryViewModel viewModel)
    {
        // False tells the caller discovery did not happen, and the log says what to do in the app.
        _logger.LogError("Headless: discovery would be needed; run Discover sites and databases in the app first");
        return Task.FromResult(false);
    }

    public Task<bool> ShowRepositorySetupAsync()
    {
        _logger.LogError("Headless: the repository is not set up on this PC; open the app and run Backups, Set up repository");
        return Task.FromResult(false);
    }

    public Task<string?> AskPassphraseAsync(string reason) => Task.FromResult<string?>(null);

    public Task<SyncProfileEdit?> ShowSyncProfileAsync(SyncProfile? profile, ConnectionProfile connection, Site site) => Task.FromResult<SyncProfileEdit?>(null);

    public Task<ConflictResolution?> ShowConflictAsync(ConflictDiffViewModel model) => Task.FromResult<ConflictResolution?>(null);

    public Task ShowExposedFilesAsync(ExposedFilesViewModel model) => Task.CompletedTask;

    public Task<string?> ShowVersionsAsync(VersionsViewModel model) => Task.FromResult<string?>(null);

    public Task ShowAboutAsync() => Task.CompletedTask;

    public Task<bool> ShowLicenseAsync() => Task.FromResult(false);

    public Task<Site?> AddSiteAsync(ConnectionProfile connection) => Task.FromResult<Site?>(null);

    public void ShowNotices() { }

    public void ShowShortcuts() { }

    public void ShowSettingsHelp(string? key = null) { }

    /// <summary>
    /// Closed is reported as if the wizard were shut without finishing.
    /// </summary>
    public Task<SetupWizardOutcome> ShowSetupWizardAsync() => Task.FromResult(SetupWizardOutcome.Closed);

    /// <summary>
    /// All three browse methods return null synchronously, as if the picker were cancelled.
    /// </summary>
    public string? BrowseForFile(string title, string filter) => null;
    public string? BrowseForFolder(string title) => null;
    public string? BrowseForSaveFile(string title, string filter, string defaultFileName) => null;
}
