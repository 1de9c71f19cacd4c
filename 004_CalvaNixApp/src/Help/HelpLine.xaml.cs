using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace CalvaNix.App.Help;

/// <summary>
/// One row of a settings page's help column, built from a <see cref="SettingsHelp"/> key.
/// </summary>
/// <remarks>
/// The row is the setting's line and a <c>Hyperlink</c> to the rest, so the link can be reached
/// and activated from the keyboard on its own.
/// </remarks>
public partial class HelpLine : UserControl
{
    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.Register(nameof(Key), typeof(string), typeof(HelpLine),
            new PropertyMetadata(null, OnKeyChanged));

    public HelpLine()
    {
        InitializeComponent();
    }

    /// <summary>The <see cref="SettingsHelp"/> key.</summary>
    public string? Key
    {
        get => (string?)GetValue(KeyProperty);
        set => SetValue(KeyProperty, value);
    }

    private static void OnKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (HelpLine)d;
        // A null or non-string key clears the line instead of asking SettingsHelp for it.
        self.PlainRun.Text = e.NewValue is string key ? SettingsHelp.LineFor(key) : string.Empty;
    }

    private void OnLinkClick(object sender, RoutedEventArgs e)
    {
        // Key may be null here when no key was ever set; the owning window is passed so help opens
        // over the page that asked.
        HelpWindow.Open(Key, Window.GetWindow(this));
    }
}
