using System.Windows;
using System.Windows.Controls;
using CalvaNix.App.ViewModels;

namespace CalvaNix.App.Wizard.Pages;

/// <summary>
/// The account page's view. PasswordBox.Password is not a bindable property (ADR-0024), so every
/// password box is copied into its owner here, and the form's boxes are cleared here when the page
/// resets the form.
/// </summary>
public partial class AccountView : UserControl
{
    public AccountView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private AccountPage? Page => DataContext as AccountPage;

    /// <summary>Follows the page the view shows, so FormReset reaches these boxes and no others.</summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is AccountPage old)
        {
            old.FormReset -= OnFormReset;
        }

        if (e.NewValue is AccountPage page)
        {
            page.FormReset += OnFormReset;
        }
    }

    /// <summary>An account was added: the form starts empty again, boxes included.</summary>
    private void OnFormReset(object? sender, EventArgs e)
    {
        PasswordBox.Clear();
        KeyPassphraseBox.Clear();
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (Page is { } page)
        {
            page.Editor.Password = ((PasswordBox)sender).Password;
        }
    }

    private void OnKeyPassphraseChanged(object sender, RoutedEventArgs e)
    {
        if (Page is { } page)
        {
            page.Editor.KeyPassphrase = ((PasswordBox)sender).Password;
        }
    }

    /// <summary>A row's box carries the row as its DataContext, from the list's item template.</summary>
    private void OnRowPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox { DataContext: AccountRow row } box)
        {
            row.Password = box.Password;
        }
    }

    private void OnCandidatePasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox { DataContext: ImportCandidateViewModel candidate } box)
        {
            candidate.Password = box.Password;
        }
    }
}
