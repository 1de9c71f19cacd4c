/*
 * Code-behind for a dialog's header control. It exposes Icon, Title and Subtitle as dependency
 * properties so the control's XAML and the dialogs that host it can bind or style them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalvaNix.App.Views;

/// <summary>
/// The title block that leads a dialog: an icon, a title and a subtitle.
/// </summary>
public partial class DialogHeader : UserControl
{
    /// <summary>
    /// None of the three registrations pass metadata, so each property defaults to null until a
    /// dialog sets or binds it.
    /// </summary>
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(ImageSource), typeof(DialogHeader));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(DialogHeader));

    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
        nameof(Subtitle), typeof(string), typeof(DialogHeader));

    public DialogHeader() => InitializeComponent();

    /// <summary>
    /// WPF bindings and styles write through the dependency property and skip these wrappers, so
    /// any logic added to a setter would not run for bound values.
    /// </summary>
    public ImageSource? Icon
    {
        get => (ImageSource?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Subtitle
    {
        get => (string?)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }
}
