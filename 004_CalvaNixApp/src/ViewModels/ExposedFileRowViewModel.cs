/*
 * Wraps one exposed-file check result as a display row, turning its fields into text and offering
 * a tick box that starts ticked only when the file was reachable. Assigning a new File raises
 * change notices for the verdict, reachability, status and Name texts.
 */
using CalvaNix.App.Infrastructure;
using CalvaNix.Core.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalvaNix.App.ViewModels;

/// <summary>
/// One file of a site and the result of checking whether it can be fetched over the web.
/// Reachable files start checked.
/// </summary>
public sealed partial class ExposedFileRowViewModel : ObservableObject
{
    [ObservableProperty]
    public partial bool IsChecked { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VerdictText), nameof(IsReachable), nameof(StatusText), nameof(Name))]
    public partial ExposedFile File { get; set; }

    [ObservableProperty]
    public partial string? Note { get; set; }

    public ExposedFileRowViewModel(ExposedFile file)
    {
        File = file;
        // The tick is set once from the first file; later File assignments leave it as it is.
        IsChecked = file.IsReachable;
    }

    public string SiteName => File.SiteName;
    public string Path => File.RelativePath;
    public string Url => File.Url ?? string.Empty;
    public string SizeText => Formatting.Bytes(File.Size);
    public string Pattern => File.Pattern;
    public bool IsReachable => File.IsReachable;

    /// <summary>
    /// Any other verdict shows "Unchecked", plus the Detail when present, e.g. "Unchecked:
    /// timeout".
    /// </summary>
    public string VerdictText => File.Verdict switch
    {
        ExposedVerdict.Reachable => "Reachable",
        ExposedVerdict.Blocked => "Blocked",
        ExposedVerdict.NotFound => "Not served",
        ExposedVerdict.SoftNotFound => "Catch-all page",
        _ => "Unchecked" + (File.Detail is null ? string.Empty : ": " + File.Detail),
    };

    /// <summary>
    /// No HTTP status shows "-"; the invariant culture keeps the digits the same on every locale.
    /// </summary>
    public string StatusText => File.HttpStatus?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-";

    /// <summary>
    /// Joins verdict, site and path, e.g. "Blocked shop .env".
    /// </summary>
    public string Name => $"{VerdictText} {SiteName} {Path}";
}
