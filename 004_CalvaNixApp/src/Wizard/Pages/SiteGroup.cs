using System.Collections.ObjectModel;
using CalvaNix.App.Services;
using CalvaNix.App.ViewModels;
using CalvaNix.Core.Model;
using CalvaNix.Engine.Discovery;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalvaNix.App.Wizard.Pages;

/// <summary>The websites found on one connection profile, or its error.</summary>
public sealed partial class SiteGroup : ObservableObject
{
    /// <summary>
    /// Starts with no result, no rows and no error until Load or AddByHand is called.
    /// </summary>
    public SiteGroup(ConnectionProfile profile) => Profile = profile;

    public ConnectionProfile Profile { get; }
    public string Name => Profile.Name;
    /// <summary>The latest discovery result for this profile.</summary>
    public Discovered? Result { get; private set; }
    /// <summary>Sites the user added by hand, counted apart from what was found.</summary>
    public int ByHand { get; private set; }

    [ObservableProperty] private string? _headline;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isWorking;
    [ObservableProperty] private bool _canAddByHand;

    public ObservableCollection<DiscoveryRow> Rows { get; } = new();
    public ObservableCollection<string> Notes { get; } = new();
    /// <summary>
    /// The collections raise no change event for these flags, so every method that edits Rows or
    /// Notes raises them by hand.
    /// </summary>
    public bool HasRows => Rows.Count > 0;
    public bool HasNotes => Notes.Count > 0;

    public void Load(Discovered discovered)
    {
        Result = discovered;
        Headline = discovered.Headline;
        Error = null;
        // Clearing the hand-entry option here means a successful discovery hides it until set
        // again.
        CanAddByHand = false;
        Rows.Clear();
        // Replaces any rows added by hand, while ByHand keeps its count.
        foreach (var row in discovered.ViewModel.Rows) Rows.Add(row);
        Notes.Clear();
        foreach (var note in discovered.ViewModel.Notes) Notes.Add(note);
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(HasNotes));
    }

    /// <summary>Adds a website the user entered by hand.</summary>
    public void AddByHand(Site site)
    {
        ByHand++;
        Rows.Add(new DiscoveryRow(site.Name, "added by hand", isChecked: true, isChild: false,
            tag: site.Id));
        // Overwrites the discovery headline; ByHand counts every site added, e.g. the third gives
        // a count of 3.
        Headline = $"{SiteDiscoveryResult.Count(ByHand, "website")} added by hand.";
        OnPropertyChanged(nameof(HasRows));
    }

    public void Clear()
    {
        // ByHand is reset too, so DiscoverPendingAsync searches every cleared group again.
        Result = null;
        ByHand = 0;
        Error = null;
        Headline = null;
        CanAddByHand = false;
        Rows.Clear();
        Notes.Clear();
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(HasNotes));
    }

    /// <summary>Rebuild the notes list from the latest result.</summary>
    public void RefreshNotes()
    {
        Notes.Clear();
        // With no result the notes end up empty rather than failing.
        foreach (var note in Result?.ViewModel.Notes ?? [])
            Notes.Add(note);
        OnPropertyChanged(nameof(HasNotes));
    }

    /// <summary>
    /// For callers that change Notes directly, so HasNotes updates in the view.
    /// </summary>
    public void OnNotesChanged() => OnPropertyChanged(nameof(HasNotes));
}
