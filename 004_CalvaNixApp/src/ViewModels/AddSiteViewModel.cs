using CalvaNix.Core.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalvaNix.App.ViewModels;

/// <summary>
/// The second way a site comes into the grid: name it and say where its web
/// root lives, for accounts the scanner did not find.
/// </summary>
public sealed partial class AddSiteViewModel : ObservableObject
{
    private readonly ConnectionProfile _connection;

    public AddSiteViewModel(ConnectionProfile connection)
    {
        _connection = connection;
    }

    public string Title => "Add a site on " + _connection.Name;

    public string Hint
    {
        get
        {
            var home = _connection.Capabilities?.HomeDirectory;
            return home is null
                ? "The folder on the server that holds the whole site; the web root is the public folder inside it."
                : $"Hostinger-style accounts keep each site under {home}/domains/<domain>; the web root inside is public_html.";
        }
    }

    /// <summary>
    /// Name also notifies RootPath, because OnNameChanged may fill RootPath in from the name.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem), nameof(CanSave), nameof(RootPath))]
    private string _name = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Problem), nameof(CanSave))]
    private string _rootPath = string.Empty;

    [ObservableProperty]
    private string _docRoot = "public_html";

    private string _filledRootPath = string.Empty;

    /// <summary>Typing a name pre-fills the folder on accounts that advertise a home directory,
    /// as long as no folder has been entered by hand.</summary>
    partial void OnNameChanged(string value)
    {
        // The folder follows the name while it is empty or still holds what was filled in, so a
        // path the user typed is never overwritten. A blank or whitespace-only name fills nothing.
        if ((RootPath.Length == 0 || RootPath == _filledRootPath) && _connection.Capabilities?.HomeDirectory is { } home && value.Trim().Length > 0)
        {
            // For example, home "/home/u1/" and name " a.com " give "/home/u1/domains/a.com".
            RootPath = _filledRootPath = home.TrimEnd('/') + "/domains/" + value.Trim();
        }
    }

    /// <summary>Why the site cannot be added yet, spelled out; null once it can.</summary>
    public string? Problem
    {
        get
        {
            // Names are checked trimmed, so whitespace alone counts as empty.
            if (Name.Trim().Length == 0) return "Give the site a name (its domain works best: it is used for the exposed-file checks).";
            if (Name.Contains('/') || Name.Contains('\\')) return "The name cannot contain slashes.";
            // Only a leading slash is required; "/" on its own passes.
            if (!RootPath.Trim().StartsWith('/')) return "The site folder must be an absolute path on the server (it starts with /).";
            return null;
        }
    }

    public bool CanSave => Problem is null;

    public Site ToSite()
    {
        // Trailing slashes are dropped, so "/srv/a/" becomes "/srv/a", and "/" becomes empty,
        // which is stored back as "/".
        var root = RootPath.Trim().TrimEnd('/');
        // The document root is kept relative and then joined to the root. For example,
        // "/public_html/" under "/srv/a" gives "/srv/a/public_html". A blank document root is
        // stored as null.
        var doc = DocRoot.Trim().Trim('/');
        return new Site
        {
            ConnectionId = _connection.Id,
            Name = Name.Trim(),
            RootPath = root.Length == 0 ? "/" : root,
            DocRoot = doc.Length == 0 ? null : root + "/" + doc,
            Source = SiteSource.Manual,
        };
    }
}
