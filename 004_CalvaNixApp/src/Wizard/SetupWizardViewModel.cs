using System.Runtime.CompilerServices;
using CalvaNix.App.Wizard.Pages;
using CalvaNix.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CalvaNix.App.Wizard;

/// <summary>Drives the first-run wizard. Owns the pages and the movement between them.</summary>
/// <remarks>
/// This is the only class in the wizard that knows the pages exist as a list. Each page is
/// self-contained, so adding one is: write the page, and put an instance of it into the list the
/// wizard is given.
///
/// Nothing in a page steers the wizard. A page never holds the window, never names another page, and
/// never decides where Next leads. It says whether it is complete and whether apply worked; that is
/// all it has to say. That is the rule that keeps the code readable once people start adding pages.
/// </remarks>
public sealed partial class SetupWizardViewModel : ObservableObject
{
    /// <summary>
    /// The wizard's own version. Stored when it finishes, so a later release with a longer setup
    /// can tell that "finished" was only being true of the version someone did back then.
    /// </summary>
    public const int Version = 1;

    /// <summary>
    /// Read as a function rather than captured once, so every page entry sees the configuration as
    /// it is at that moment.
    /// </summary>
    private readonly SettingsStore _settings;
    private readonly Func<SetupState> _state;

    /// <summary>Makes the window close affirmatively, because setup is complete.</summary>
    public event EventHandler? Finished;

    /// <summary>The pages, in order.</summary>
    public IReadOnlyList<WizardPage> Pages { get; }

    /// <summary>
    /// Every derived button state reads Current, so a change here must re-raise all of them and
    /// re-query every command.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanBack), nameof(CanNext), nameof(CanSkip), nameof(IsLast), nameof(NextText), nameof(Index))]
    [NotifyCanExecuteChangedFor(nameof(BackCommand), nameof(NextCommand), nameof(SkipCommand))]
    private WizardPage _current;

    /// <summary>True while a page is doing something and Next must wait.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanBack), nameof(CanNext), nameof(CanSkip))]
    [NotifyCanExecuteChangedFor(nameof(BackCommand), nameof(NextCommand), nameof(SkipCommand))]
    private bool _isBusy;

    /// <summary>What the current page is doing right now. Shown under an IsBusy progress bar.</summary>
    [ObservableProperty]
    private string? _progress;

    /// <summary>
    /// Whether setup is finished. True only when Finish completes, not when the window is closed,
    /// which is the difference the whole setup start rule turns on.
    /// </summary>
    public bool Completed { get; private set; }

    /// <summary>
    /// Whether the finish page asked for an immediate backup. The host does the running, after
    /// the window has closed, because the wizard never starts a backup of its own.
    /// </summary>
    public bool RunFirstBackup => Pages.OfType<FinishPage>().Any(p => p.CanRunFirstBackup && p.RunFirstBackup);

    /// <summary>Zero based position of the current page.</summary>
    public int Index => IndexOf(Current);

    /// <summary>True on the last page, where Next finishes rather than advances.</summary>
    public bool IsLast => Index == Pages.Count - 1;

    /// <summary>Back works on every page but the first, and not while a page is busy.</summary>
    public bool CanBack => Index > 0 && !IsBusy;

    /// <summary>The current page decides if it can advance; Finish advances by finishing.</summary>
    public bool CanNext => Current.CanNext && !IsBusy;

    /// <summary>Only the pages that opted in, and only when there is somewhere to skip to.</summary>
    public bool CanSkip => Current.CanSkip && !IsLast && !IsBusy;

    /// <summary>The label of the Next button, which is Finish on the last page.</summary>
    public string NextText => IsLast ? "Finish" : "Next";

    public SetupWizardViewModel(SettingsStore settings, Func<SetupState> state, IReadOnlyList<WizardPage> pages)
    {
        // An empty list would leave no page for Current, and IsLast would compare against minus
        // one.
        if (pages.Count == 0)
        {
            throw new ArgumentException("A wizard needs at least one page.", nameof(pages));
        }

        _settings = settings;
        _state = state;
        Pages = pages;

        // A page tells the buttons when it becomes able or unable to advance, but only the current
        // page's changes matter. A page that is not on screen must not be able to move the buttons
        // of the page someone is actually using.
        foreach (WizardPage page in pages)
        {
            page.PropertyChanged += OnPagePropertyChanged;
        }

        // Assigned to the field directly so Go can clear IsCurrent on it before any page has been
        // shown.
        _current = pages[0];
        Start();
    }

    private void OnPagePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (ReferenceEquals(sender, Current) && e.PropertyName == nameof(WizardPage.CanNext))
        {
            OnPropertyChanged(nameof(CanNext));
            NextCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Opens on the first page that is not already complete, so someone who quit halfway through
    /// resumes where they stopped instead of walking through pages they know are done.
    /// </summary>
    private void Start()
    {
        SetupState state = _state();
        int first = 0;

        // A configuration that already exists has answers in it already, so the wizard opens on the
        // first page that still needs something, or on Finish when none does, rather than asking
        // someone again what they already chose. The blank configuration the app writes on first
        // launch is the only state that gets the whole walk through.
        if (!state.IsBlank)
        {
            // Defaults to the last page, so a configuration where every page is complete opens on
            // Finish.
            first = Pages.Count - 1;
            for (int i = 0; i < Pages.Count; i++)
            {
                // Stops at the first incomplete page; pages after it are not checked, even if some
                // of them are complete.
                if (!Pages[i].IsComplete(state))
                {
                    first = i;
                    break;
                }
            }
        }

        // Every page before the first one that still needs anything has already been answered,
        // either in this run or by an earlier one. Marking it answered keeps the rail honest about
        // how far someone has actually got.
        for (int i = 0; i < first; i++)
        {
            // Only pages before the start page are marked; the start page itself is marked reached
            // by Go, not done.
            Pages[i].IsDone = true;
            Pages[i].Reached = true;
        }

        Go(first);
    }

    /// <summary>
    /// Moves to the page at index. Every movement funnels through here, and nothing else sets
    /// Current, which is what makes Back so easy to get right: it cannot leave stale state behind.
    /// </summary>
    private void Go(int index)
    {
        // Clears the old page first; on the very first call Current and the target are the same
        // page, so it ends up current again.
        Current.IsCurrent = false;
        Current = Pages[index];
        Current.IsCurrent = true;
        Current.Reached = true;

        // A line left over from the page being left must not sit above the one being arrived at.
        Progress = null;

        // Runs after the button states change, so a page that filled folders in can already move on.
        Current.OnEnter(_state());
    }

    /// <summary>
    /// The command's CanExecute is CanNext, which is false while IsBusy, so a second Next cannot
    /// start while the first is still awaiting.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanNext))]
    private async Task NextAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;

        try
        {
            // Captured before awaiting so the page that was applied is the one marked done,
            // whatever Current is afterwards.
            WizardPage page = Current;

            // The page reports what it is doing straight into the progress line.
            if (!await page.ApplyAsync(line => Progress = line, cancellationToken))
            {
                // The page keeps the window open and keeps whatever it was typing.
                return;
            }

            // Applying a page that was once skipped clears the skip, so the rail shows it as
            // answered.
            page.IsDone = true;
            page.Skipped = false;

            // Cleared before Finish so the window's Closing handler, which refuses to close while
            // busy, lets the DialogResult close go through.
            if (IsLast)
            {
                IsBusy = false;
                Finish();
                return;
            }

            // Index is read again after the await; Back and GoTo are blocked while busy, so it is
            // still the applied page's index.
            Go(Index + 1);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSkip))]
    private void Skip()
    {
        // A skipped page is still a page that was looked at, and it still says where to come back to.
        Current.Skipped = true;
        // Skip is only enabled off the last page, so Index + 1 is always a valid page.
        Current.IsDone = true;

        Go(Index + 1);
    }

    [RelayCommand(CanExecute = nameof(CanBack))]
    private void Back()
    {
        // Back never applies anything. Reaching a page again changes nothing that is not asked for.
        Go(Index - 1);
    }

    /// <summary>
    /// Jumps to a page from the rail. Only the ones already reached. The rail is a view of the walk,
    /// not a second way to wire the wizard together.
    /// </summary>
    [RelayCommand]
    private void GoTo(WizardPage page)
    {
        // A page not in Pages would give IndexOf minus one, but such a page is never Reached
        // through Go, so this guard filters it out.
        if (page is null || !page.Reached || IsBusy || ReferenceEquals(page, Current))
        {
            return;
        }

        Go(IndexOf(page));
    }

    private int IndexOf(WizardPage page)
    {
        for (int i = 0; i < Pages.Count; i++)
        {
            if (ReferenceEquals(Pages[i], page))
            {
                return i;
            }
        }

        // Minus one makes IsLast and CanBack false rather than throwing for an unknown page.
        return -1;
    }

    private void Finish()
    {
        // Setup runs once, and exactly once per completion. Stamping the time here is what makes
        // the app know setup is done, and the version records which wizard declared that.
        _settings.Update(s => s with
        {
            SetupCompletedAt = DateTimeOffset.Now,
            SetupVersion = Version,
        });

        // Set after the settings are saved, so Completed is never true without the stamp having
        // been written.
        Completed = true;
        Finished?.Invoke(this, EventArgs.Empty);
    }
}
