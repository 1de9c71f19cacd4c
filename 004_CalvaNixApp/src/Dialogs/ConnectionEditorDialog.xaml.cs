using System.IO;
using System.Windows;
using System.Windows.Controls;
using CalvaNix.App.ViewModels;
using CalvaNix.Core.Model;
using Microsoft.Win32;

namespace CalvaNix.App.Dialogs;

/// <summary>
/// Usage: new ConnectionEditorDialog(viewModel) { Owner = this }; call ShowDialog()
/// and read Result. The editing logic lives in the view model, not here.
/// </summary>
public partial class ConnectionEditorDialog : Window
{
    private readonly ConnectionEditorViewModel _viewModel;
    private ConnectionProfile? _testedProfile;

    public ConnectionEditorDialog(ConnectionEditorViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        Title = viewModel.IsNew ? "Add site or server" : $"Edit connection: {viewModel.Name}";

        // Remember the profile a test saved a password for, so cancelling the
        // dialog can take that password back out of the keyring.
        viewModel.TestCommand.CanExecuteChanged += (_, _) =>
        {
            _testedProfile = viewModel.IsTesting ? _viewModel.Build() : _testedProfile;
        };
    }

    /// <summary>The saved profile, or null when the dialog was cancelled.</summary>
    public ConnectionProfile? Result { get; private set; }

    private void OnPasswordChanged(object sender, RoutedEventArgs e) =>
        _viewModel.Password = ((PasswordBox)sender).Password;

    private void OnPassphraseChanged(object sender, RoutedEventArgs e) =>
        _viewModel.KeyPassphrase = ((PasswordBox)sender).Password;

    private void OnBrowseKeyClick(object sender, RoutedEventArgs e)
    {
        var sshDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
        var dialog = new OpenFileDialog
        {
            Title = "Choose the private key",
            Filter = "Private keys|id_*;*.pem;*.ppk;*.key|All files|*.*",
            InitialDirectory = Directory.Exists(sshDirectory) ? sshDirectory : null,
            CheckFileExists = true,
        };

        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.PrivateKeyPath = dialog.FileName;
        }
    }

    private void OnBrowseLocalClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Choose the local start folder" };
        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.InitialLocalPath = dialog.FolderName;
        }
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        var profile = _viewModel.Build();
        // A null Build means the fields are invalid; the dialog stays open and nothing is stored.
        if (profile is null) return;

        // Secrets are stored before the dialog closes, so the caller receives a profile whose
        // secrets are already saved.
        _viewModel.StoreSecrets(profile);
        Result = profile;
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Only a tested profile can have left a password behind; discarding is limited to profiles
        // that are new.
        if (_testedProfile is not null)
        {
            _viewModel.DiscardSecretsIfNew(_testedProfile);
        }

        DialogResult = false;
    }
}
