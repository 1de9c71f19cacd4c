using System.Windows.Controls;
using System.Windows.Input;

namespace CalvaNix.App.Views;

/// <summary>One session tab: this PC on the left, the server (live or history) on the right.</summary>
public partial class SessionView : UserControl
{
    public SessionView() => InitializeComponent();

    /// <summary>F6 moves the keyboard to the other pane.</summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.F6) return;
        e.Handled = true;
        (LocalPane.IsKeyboardFocusWithin ? RemotePane : LocalPane).FocusList();
    }
}
