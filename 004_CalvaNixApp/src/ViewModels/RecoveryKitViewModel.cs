using System.IO;
using CalvaNix.App.Infrastructure;
using CalvaNix.App.Services;
using CalvaNix.Core.Settings;
using CalvaNix.Storage.RecoveryKit;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CalvaNix.App.ViewModels
{
    /// <summary>
    /// Builds the offsite "break glass" sheet — the answer for when the machine that knows
    /// where everything lives is itself the thing that's gone (the fire, the ransomware): a
    /// plain text sheet someone reads over the phone while standing in the recovery console.
    /// </summary>
    public sealed partial class RecoveryKitViewModel : ObservableObject
    {
        private readonly IDialogService _dialogs;
        private readonly SettingsStore? _settings;
        private readonly ProfileStore? _profiles;
        private readonly ILicenseService? _license;

        /// <summary>
        /// This overload has no settings, profiles or licence, so the sheet shows only the paths,
        /// the version and the time.
        /// </summary>
        public RecoveryKitViewModel(IDialogService dialogs) : this(dialogs, null, null)
        {
        }

        public RecoveryKitViewModel(IDialogService dialogs, SettingsStore? settings, ProfileStore? profiles,
            ILicenseService? license = null)
        {
            _license = license;
            _dialogs = dialogs;
            _settings = settings;
            _profiles = profiles;
        }

        /// <summary>The app's version — every sheet says which build wrote it.</summary>
        public static string AppVersion => typeof(RecoveryKitViewModel).Assembly.GetName().Version?.ToString(3) ?? "dev";

        /// <summary>
        /// Status holds the last save or print message and starts out null.
        /// </summary>
        [ObservableProperty]
        private string? _status;

        /// <summary>The structured sheet.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(KitText))]
        private IReadOnlyList<KitSection> _kitSections = Array.Empty<KitSection>();

        /// <summary>The flat text — what save-as-text writes.</summary>
        public string KitText => RecoveryKitContent.ToText(KitSections);

        /// <summary>
        /// (Re)builds the sheet from the given paths, the repository id from the settings,
        /// the profile names from the profile store and the licence details.
        /// </summary>
        public void Update(string localRepo, string offsiteRepo)
        {
            // The Sheet-beta line only appears for a built-in, non-free licence.
            var keyText = _license?.KeyText;
            // The pattern holds only when a licence service was passed in and its State is
            // non-null, built in and not free; in every other case the line is left out.
            var sheetBetaLine = _license is { State: { BuiltIn: true, IsFree: false } }
                ? LicenseWords.SheetBetaLine
                : null;

            // DateTimeOffset.Now stamps the sheet with local time and its offset. Profile names
            // are sorted case-insensitively, so "alpha" comes before "Beta". Without a profile
            // store the list is null rather than empty.
            KitSections = RecoveryKitContent.Build(localRepo, offsiteRepo, AppVersion, DateTimeOffset.Now,
                _settings?.Current.RepositoryId,
                _profiles?.All.Select(p => p.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList(),
                keyText, sheetBetaLine);
        }

        /// <summary>Called after a successful send to a printer — records what got a copy.</summary>
        public void Printed(string printer)
        {
            Status = "Recovery sheet sent to " + printer;
        }

        [RelayCommand]
        private void SaveAsText()
        {
            var path = _dialogs.BrowseForSaveFile("Save the recovery sheet", "Text files|*.txt",
                "BugOut Backup recovery sheet.txt");
            // A null path means the dialog was cancelled; nothing is written and Status keeps its
            // last value.
            if (path is null) return;
            // WriteAllText overwrites any existing file, and an IO error leaves Status unchanged.
            File.WriteAllText(path, KitText);
            Status = "Recovery sheet saved to " + path;
        }
    }
}
