using CommunityToolkit.Mvvm.ComponentModel;

namespace CalvaNix.App.Wizard;

/// <summary>
/// One step of the setup walk. A page knows how to show itself, how to decide it is complete, and
/// how to do its part when asked. It never moves the window and never names another page.
/// </summary>
/// <remarks>
/// When the wizard opens it asks IsComplete of every page against the live configuration, rather
/// than keeping a list of what remains, and starts on the first page that still has work. So
/// someone who stopped halfway resumes where they left off.
/// </remarks>
public abstract partial class WizardPage : ObservableObject
{
    /// <summary>A short name that identifies the page.</summary>
    public abstract string Key { get; }

    /// <summary>
    /// What the page is called in the rail. The title, unless a page gives itself a shorter name.
    /// </summary>
    public virtual string RailTitle => Title;

    /// <summary>The page's heading. Should read as a question or an instruction, not a noun.</summary>
    public abstract string Title { get; }

    /// <summary>What the page is for, in one sentence.</summary>
    public abstract string Lead { get; }

    /// <summary>
    /// Whether this page has nothing left for someone to decide or do, against the given
    /// configuration. The wizard uses it when it opens to decide which page to start on.
    /// </summary>
    public abstract bool IsComplete(SetupState state);

    /// <summary>
    /// Whether the page may be skipped. False unless a page opts in.
    /// </summary>
    public virtual bool CanSkip => false;

    /// <summary>
    /// Called each time the page is reached, with a fresh read of the state, because Back and the
    /// rail can land on it again after things have changed.
    /// </summary>
    public virtual void OnEnter(SetupState state)
    {
    }

    /// <summary>
    /// Does the page's work. Returning false keeps the wizard on this page with everything typed
    /// still in it. <paramref name="report"/> is how the page puts a line under the progress bar.
    /// </summary>
    public virtual Task<bool> ApplyAsync(Action<string> report, CancellationToken cancellationToken) =>
        Task.FromResult(true);

    /// <summary>Whether Next is enabled on this page. True unless the page says otherwise.</summary>
    [ObservableProperty]
    private bool _canNext = true;

    /// <summary>True once the page has been applied, skipped, or found already answered.</summary>
    [ObservableProperty]
    private bool _isDone;

    /// <summary>
    /// Set and cleared only by the wizard's Go, so exactly one page holds it at a time.
    /// </summary>
    [ObservableProperty]
    private bool _isCurrent;

    /// <summary>False until the page has been reached at least once, which is what lets the rail jump to it.</summary>
    [ObservableProperty]
    private bool _reached;

    /// <summary>True when the page was skipped rather than applied.</summary>
    [ObservableProperty]
    private bool _skipped;
}
