namespace CalvaNix.App.Wizard;

/// <summary>How the wizard ended: whether setup finished, and whether a first backup was asked for.</summary>
public sealed record SetupWizardOutcome(bool Completed, bool RunFirstBackup)
{
    /// <summary>The outcome of a wizard that was closed without finishing.</summary>
    public static SetupWizardOutcome Closed { get; } = new(false, false);
}
