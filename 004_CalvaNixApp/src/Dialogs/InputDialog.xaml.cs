using System;
using System.Windows;

namespace CalvaNix.App.Dialogs;

/// <summary>
/// The single-line input sheet: one field, the action that builds from it, and an inline
/// error line that needs no modal to dismiss. The validator gets the text as committed; null returns
/// accepted, anything else is shown as the error.
/// </summary>
public partial class InputDialog : Window
{
    private readonly Func<string, string?> _validate;

    public InputDialog(string title, string label, string initial, string okText,
        Func<string, string?> validate, int selectLength = -1)
    {
        // Assigned before InitializeComponent, which can raise TextChanged on the field and so
        // reach Validate.
        _validate = validate;
        InitializeComponent();

        Title = title;
        LabelText.Text = label;
        OkButton.Content = okText;
        Input.Text = initial;
        Loaded += (_, _) =>
        {
            // The stem of a rename is what's usually edited; up to selectLength, else the whole name.
            Input.Focus();
            // For example, "report.txt" with selectLength 6 selects "report"; a negative length
            // selects the whole text, and a length past the end is clamped.
            Input.Select(0, selectLength < 0 ? initial.Length : Math.Min(selectLength, initial.Length));
        };

        // Runs once up front so an initial value the validator rejects starts with OK disabled and
        // the error already showing.
        Validate();
    }

    /// <summary>The text as committed: trailing whitespace is never wanted in a name or a path here.</summary>
    public string Value => Input.Text.Trim();

    private void OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => Validate();

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // Re-validate rather than trust the last pass before closing.
        if (Validate()) DialogResult = true;
    }

    private bool Validate()
    {
        // The validator sees the trimmed text, the same string the caller gets from Value.
        string? error = _validate(Value);
        ErrorText.Text = error ?? string.Empty;
        ErrorText.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
        OkButton.IsEnabled = error == null;
        return error == null;
    }
}
