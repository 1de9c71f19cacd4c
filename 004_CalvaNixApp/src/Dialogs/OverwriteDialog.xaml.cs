using System.Linq;
using System.Windows;
using CalvaNix.Transport.Transfers;

namespace CalvaNix.App.Dialogs;

/// <summary>
/// Shown once per transfer when a destination already holds files with the same names as the
/// incoming set. One modal, not one per file, since the decision is the same for all of them.
/// Skip / Overwrite set the decision; closing any other way leaves it at Cancel.
/// </summary>
public partial class OverwriteDialog : Window
{
    /// <summary>
    /// Starts as Cancel, so Escape or the close box leaves it there.
    /// </summary>
    public OverwriteDecision Decision { get; private set; } = OverwriteDecision.Cancel;

    public OverwriteDialog(OverwritePrompt prompt)
    {
        InitializeComponent();

        // For example, 3 of 1 file reads "1 file"; any other total takes the plural.
        Header.Subtitle = $"{prompt.Existing} of {prompt.TotalFiles} file{(prompt.TotalFiles == 1 ? "" : "s")} already exist at the destination.";
        // At most eight names are listed; the remaining count comes from Existing rather than from
        // Examples, so with 20 existing names and 12 examples the line reads "… and 12 more".
        ExamplesText.Text = string.Join("\n", prompt.Examples.Take(8)) +
            (prompt.Examples.Count > 8 ? $"\n… and {prompt.Existing - 8} more" : "");
    }

    private void OnSkipClick(object sender, RoutedEventArgs e)
    {
        Decision = OverwriteDecision.Skip;
        DialogResult = true;
    }

    private void OnOverwriteClick(object sender, RoutedEventArgs e)
    {
        Decision = OverwriteDecision.Overwrite;
        DialogResult = true;
    }
}
