/*
 * Edits the nine base permission bits as checkboxes and an octal text box kept in step. Clicking a
 * box recomputes Mode from the ticked boxes' Tag numbers and rewrites the text; editing the text
 * parses it and reticks the boxes. The _syncing flag stops the first path from re-entering the
 * second.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.App.Dialogs;

/// <summary>
/// Lets the user choose the nine base permission bits of the remote target
/// as either checkboxes or one octal number kept in sync both ways.
/// </summary>
public partial class ChmodDialog : Window
{
    /// <summary>
    /// True only while OnBitClick writes OctalInput, so the TextChanged handler it raises returns
    /// early.
    /// </summary>
    private bool _syncing;

    public ChmodDialog(string targetDescription, int initialMode)
    {
        InitializeComponent();

        TargetText.Text = targetDescription;
        // Masking with 511 (octal 777) keeps only the nine bits: 33188 (octal 100644) becomes 420
        // (octal 644).
        Mode = initialMode & 511;
        SetChecks(Mode);
        OctalInput.Text = PosixMode.ToOctalString(Mode);
    }

    /// <summary>The mode to apply when the dialog closes with Apply.</summary>
    public int Mode { get; private set; }

    private IEnumerable<CheckBox> Bits => [Ur, Uw, Ux, Gr, Gw, Gx, Or, Ow, Ox];

    private void OnBitClick(object sender, RoutedEventArgs e)
    {
        Mode = Bits.Where(bit => bit.IsChecked == true)
                   .Sum(bit => int.Parse((string)bit.Tag, CultureInfo.InvariantCulture));

        _syncing = true;
        OctalInput.Text = PosixMode.ToOctalString(Mode);
        _syncing = false;

        HintText.Text = string.Empty;
        ApplyButton.IsEnabled = true;
    }

    private void OnOctalChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing) return;

        if (PosixMode.TryParseOctalString(OctalInput.Text.Trim(), out var mode))
        {
            Mode = mode & 511;
            SetChecks(Mode);
            HintText.Text = string.Empty;
            ApplyButton.IsEnabled = true;
        }
        else
        {
            // An unparsable entry leaves Mode at its last valid value.
            HintText.Text = "three octal digits, e.g. 644";
            ApplyButton.IsEnabled = false;
        }
    }

    private void OnApplyClick(object sender, RoutedEventArgs e) => DialogResult = true;

    private void SetChecks(int mode)
    {
        foreach (var bit in Bits)
        {
            bit.IsChecked = (mode & int.Parse((string)bit.Tag, CultureInfo.InvariantCulture)) != 0;
        }
    }
}
