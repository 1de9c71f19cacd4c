using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalvaNix.App.Dialogs;

/// <summary>
/// The app's own confirmation dialog. Message is the headline, Detail the
/// calmer sentence under it.
/// </summary>
public partial class ConfirmDialog : Window
{
    public ConfirmDialog(string title, string message, string? detail, string primaryText, bool destructive,
        bool cancelVisible = true, string? technical = null)
    {
        InitializeComponent();

        // A sheet that only announces something should read as announcing, not
        // as "no, you may not accept this".
        CancelButton.Visibility = cancelVisible ? Visibility.Visible : Visibility.Collapsed;
        // With no Cancel button, Escape has to map to the primary button, or the sheet could not
        // be dismissed from the keyboard.
        PrimaryButton.IsCancel = !cancelVisible;

        Title = title;

        // The first line is the headline; any further lines are the supporting
        // message. A message without a line break is shown as the headline alone.
        var break_ = message.IndexOf('\n');
        HeadlineText.Text = break_ < 0 ? message : message[..break_].TrimEnd();
        // Leading blank lines after the break are trimmed so that a "\n\n" separator does not open
        // the body with an empty line.
        MessageText.Text = break_ < 0 ? string.Empty : message[(break_ + 1)..].TrimStart('\n');
        MessageText.Visibility = MessageText.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        DetailText.Text = detail ?? string.Empty;
        DetailText.Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible;

        // The underlying exception, kept out of the headline so the dialog reads
        // calmly but reachable when someone needs it.
        TechnicalText.Text = technical ?? string.Empty;
        DetailsToggle.Visibility = string.IsNullOrEmpty(technical) ? Visibility.Collapsed : Visibility.Visible;

        PrimaryButton.Content = primaryText;
        // Destructive actions get the error colour set directly, in place of the shared primary
        // style, so they cannot be mistaken for an ordinary confirmation.
        if (destructive)
        {
            PrimaryButton.Background = (Brush)FindResource("Brush.StatusError");
            PrimaryButton.BorderBrush = (Brush)FindResource("Brush.StatusError");
            PrimaryButton.Foreground = Brushes.White;
            PrimaryButton.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            PrimaryButton.Style = (Style)FindResource("Button.Primary");
        }
    }

    private void OnPrimaryClick(object sender, RoutedEventArgs e) => DialogResult = true;

    private void OnToggleDetails(object sender, RoutedEventArgs e)
    {
        // Toggle on the current visibility so each click flips both the panel and its label
        // together.
        var shown = TechnicalText.Visibility != Visibility.Visible;
        TechnicalText.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        DetailsToggleText.Text = shown ? "Hide details" : "Details";
    }
}
