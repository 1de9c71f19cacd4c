using CalvaNix.App.Infrastructure;
using CalvaNix.App.Services;
using CalvaNix.App.ViewModels;
using CalvaNix.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Wizard.Pages;

/// <summary>
/// The printable recovery sheet and its key (ADR-0024): what it says, and the point of
/// it, print it and file it. Next unlocks only once the sheet is acknowledged.
/// </summary>
public sealed partial class RecoveryKitPage : WizardPage
{
    private readonly IRepositoryBuilder _repository;
    private readonly SettingsStore _settings;
    private readonly ILogger<RecoveryKitPage> _logger;

    [ObservableProperty] private bool _acknowledged;

    public RecoveryKitPage(
        RecoveryKitViewModel kit,
        IRepositoryBuilder repository,
        SettingsStore settings,
        ILogger<RecoveryKitPage> logger)
    {
        Kit = kit;
        _repository = repository;
        _settings = settings;
        _logger = logger;
        // Next stays locked until the acknowledgement is ticked; refreshing the sheet on
        // entry must not unlock it for someone who has not said they have the key.
        CanNext = false;
    }

    public override string Key => "kit";
    public override string Title => "Your recovery sheet";
    public override string RailTitle => "Recovery sheet";

    public override string Lead =>
        "One printed page with everything needed to get your files back without this app or " +
        "this PC: where the copies are and how to open them. The key is not printed on it. " +
        "Write it on the line by hand, then keep the sheet with your papers.";

    public RecoveryKitViewModel Kit { get; }

    public override bool IsComplete(SetupState state) => state.KitAcknowledged;

    /// <summary>
    /// Acknowledged and CanNext are restored from the saved state, so returning to this page keeps
    /// an earlier confirmation.
    /// </summary>
    public override void OnEnter(SetupState state)
    {
        // Always refreshed: going Back and changing the folder must show the new one.
        Kit.Update(_repository.LocalRepoPath ?? "(the backup folder is not chosen yet)", _repository.OffsiteRepoPath);
        Acknowledged = state.KitAcknowledged;
        CanNext = Acknowledged;
    }

    public override Task<bool> ApplyAsync(Action<string> report, CancellationToken cancellationToken)
    {
        // Records when the sheet was acknowledged, in UTC; the flag that unlocks Next lives on the
        // page, not in settings.
        _settings.Update(s => s with { RecoveryKitAcknowledgedAt = DateTimeOffset.UtcNow });
        _logger.LogInformation("Wizard: the recovery sheet was acknowledged");
        return Task.FromResult(true);
    }

    /// <summary>
    /// Unticking the acknowledgement locks Next again.
    /// </summary>
    partial void OnAcknowledgedChanged(bool value) => CanNext = value;
}
