namespace CalvaNix.App.Wizard;

/// <summary>
/// What opening the window should do about setup the first time this PC is in
/// front of it.
/// </summary>
/// <remarks>
/// Nothing happens without someone at the keyboard. On a blank PC the wizard
/// opens; on a PC that is partly set up, or whose wizard has new pages, a banner
/// says what is left or new; on a finished PC there is nothing to say.
/// </remarks>
/// <remarks>
/// Static on purpose: "blank or not, completed or not, interactive or not" is a
/// function of three readings, and the window applies it in one line
/// (<c>FirstRun.Decide(state, interactive) == FirstRun.Action.OpenWizard ? ...</c>)
/// instead of rebuilding a heuristic that the test could only check through a
/// file on disk (SPEC §13.4).
/// </remarks>
public static class FirstRun
{
    public enum Action
    {
        /// <summary>Say nothing: setup is finished, or nobody is at the keyboard.</summary>
        None,
        /// <summary>A blank PC with the wizard still open to be shown.</summary>
        OpenWizard,
        /// <summary>A PC that is partly set up, or whose wizard has new pages: leave the page up and say what is left or new.</summary>
        ShowBanner
    }

    /// <param name="state">Gathered once (<see cref="SetupState"/>).</param>
    /// <param name="interactive">
    /// Only at a keyboard, from a signed-in session: the wizard is a headed
    /// window, and nightly work is not run over it acting for someone who is not
    /// there (SPEC §9.8).
    /// </param>
    public static Action Decide(SetupState state, bool interactive)
    {
        // A session with nobody at the keyboard never gets the wizard or a banner, whatever the
        // state.
        if (!interactive) return Action.None;

        // A finished wizard: only new pages are worth a word.
        if (state.Completed)
            return state.HasNewPages ? Action.ShowBanner : Action.None;

        // A PC that is not completed and not blank, for example one with an account but no folder,
        // gets the banner, not the wizard.
        return state.IsBlank ? Action.OpenWizard : Action.ShowBanner;
    }

    /// <summary>What the banner says, for a PC the wizard does not have yet.</summary>
    public static string BannerText(SetupState state)
    {
        // New pages come first because a completed PC can also have items in Missing, and this
        // message must win over the progress list.
        if (state.HasNewPages)
            return "The setup wizard has new pages since you last ran it. Open it to see them; " +
                   "what you set up stays as it is.";
        // Example: with no accounts, no folder and no repository, the banner invites a first setup
        // rather than listing four missing items.
        if (state.IsBlank)
            return "Set up BugOut Backup: ten minutes, and your websites back up themselves every night.";
        // An empty Missing on an uncompleted PC means everything is in place but the wizard was
        // never confirmed.
        return state.Missing.Count != 0
            ? $"Finish setting up BugOut Backup. Still missing: {string.Join(", ", state.Missing)}."
            : "Everything is set up. Open the setup wizard once to confirm it; the first backup can " +
              "start from there.";
    }

    /// <summary>True while a dismissal is less than <see cref="SnoozeFor"/> old.</summary>
    /// <param name="dismissedAt">
    /// When it was last dismissed on this PC (Settings), or null.
    /// </param>
    public static bool Snoozed(DateTimeOffset? dismissedAt, DateTimeOffset now) =>
        dismissedAt.HasValue && now - dismissedAt.Value < SnoozeFor;

    /// <summary>
    /// A dismissal exactly seven days old no longer snoozes, because the comparison is strictly
    /// less than.
    /// </summary>
    public static readonly TimeSpan SnoozeFor = TimeSpan.FromDays(7);

    /// <summary>What the setup button on the blank page and in the banner says.</summary>
    public static string BannerButton(SetupState state) =>
        state.IsBlank ? "Start" : state.HasNewPages ? "Open" : "Continue";
}
