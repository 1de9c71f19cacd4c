using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq;
using CalvaNix.App.Infrastructure;
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Core.SshConfig;

namespace CalvaNix.App.ViewModels;

/// <summary>One importable ssh_config entry, tagged when it is already imported.</summary>
public sealed partial class ImportCandidateViewModel : ObservableObject
{
    [ObservableProperty] private bool _selected;

    public ImportCandidateViewModel(ConnectionProfile profile, bool alreadyImported)
    {
        Profile = profile;
        AlreadyImported = alreadyImported;
        // An already-imported entry is suggested unselected so a second import does not
        // silently create a duplicate.
        _selected = !alreadyImported;
    }

    public ConnectionProfile Profile { get; }

    public bool AlreadyImported { get; }

    public string Alias => Profile.Name;
    public string Endpoint => Profile.Endpoint;
    public string AuthText => Profile.Auth == AuthMethod.PrivateKey ? "key" : "password (enter later)";

    /// <summary>
    /// True for an entry that authenticates by password: ssh_config never holds a
    /// password, so the importing UI can ask for one for these rows.
    /// </summary>
    public bool NeedsPassword => Profile.Auth == AuthMethod.Password;

    /// <summary>
    /// Kept only on this row for the importing UI to read; ssh_config supplies none.
    /// </summary>
    public string Password { get; set; } = string.Empty;
    public string Note => AlreadyImported ? "already imported" : string.Empty;
}

/// <summary>
/// Backs the modal that imports server+login pairs from an ssh_config file (default
/// <c>~/.ssh/config</c>).
///
/// <para><see cref="Load"/> re-reads the file and marks entries already imported
/// (matched case-insensitively on their SSH host alias) so they start unselected.</para>
/// </summary>
public sealed partial class ImportSshConfigViewModel : ObservableObject
{
    private readonly ProfileStore _profiles;

    public ImportSshConfigViewModel(ProfileStore profiles)
    {
        _profiles = profiles;
        Load();
    }

    public ObservableCollection<ImportCandidateViewModel> Candidates { get; } = new();
    public ObservableCollection<string> Warnings { get; } = new();

    [ObservableProperty] private string _configPath = SshConfigParser.DefaultPath;
    [ObservableProperty] private string? _message;

    /// <summary>The profiles for the rows the user ticked, in file order.</summary>
    public IReadOnlyList<ConnectionProfile> SelectedProfiles =>
        Candidates.Where(c => c.Selected).Select(c => c.Profile).ToList();

    [RelayCommand]
    public void Load()
    {
        // Load starts from empty lists each time, so re-running it after changing ConfigPath never
        // mixes rows from two files.
        Candidates.Clear();
        Warnings.Clear();
        Message = null;

        // A missing file is reported in Message rather than thrown; the lists stay empty.
        if (!File.Exists(ConfigPath))
        {
            Message = $"No ssh_config found at {ConfigPath}.";
            return;
        }

        SshImportResult result;
        try
        {
            // Only IOException is caught; any other failure from the importer reaches the caller,
            // including the constructor's first Load.
            result = SshConfigImporter.ImportFile(ConfigPath, null);
        }
        catch (IOException e)
        {
            Message = PlainError.Describe(e);
            return;
        }

        // Aliases of profiles already in the store, ignoring case, so a host written "Web" in the
        // file matches a stored "web". Profiles with no alias are dropped and never count as
        // imported.
        var imported = _profiles.All
            .Select(p => p.SshConfigAlias)
            .Where(a => a != null)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var p in result.Profiles)
            Candidates.Add(new ImportCandidateViewModel(p, imported.Contains(p.SshConfigAlias)));
        foreach (var w in result.Warnings) Warnings.Add(w);

        // Only set when nothing was found, so an empty file or one with no usable Host entries
        // leaves a hint instead of a blank list.
        if (Candidates.Count == 0) Message = "The file has no Host entries that name a real host.";
    }

    [RelayCommand]
    private void SelectAll()
    {
        // Select all still skips already-imported rows, keeping the same no-duplicate default the
        // constructor applies.
        foreach (var c in Candidates) c.Selected = !c.AlreadyImported;
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (var c in Candidates) c.Selected = false;
    }
}
