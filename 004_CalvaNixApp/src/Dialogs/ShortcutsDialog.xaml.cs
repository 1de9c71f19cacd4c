/*
 * Shows a keyboard reference sheet built from one static list of key and action pairs, bound as
 * the item source of Rows when the dialog is constructed.
 */
using System.Collections.Generic;
using System.Windows;

namespace CalvaNix.App.Dialogs;

/// <summary>
/// The keyboard reference, kept in one list so the sheet can't disagree with itself.
/// </summary>
public partial class ShortcutsDialog : Window
{
    /// <summary>
    /// The list order is the display order. Because the list is public and static, other code can
    /// read the same entries without opening the dialog. Keys are display text only, not parsed
    /// bindings.
    /// </summary>
    public static readonly IReadOnlyList<Shortcut> All =
    [
        new Shortcut("Enter", "Open folder, or edit / open the selected file"),
        new Shortcut("Backspace, Alt+Up", "Go to the parent folder"),
        new Shortcut("F5", "Refresh the pane"),
        new Shortcut("F6", "Switch between the local and server panes"),
        new Shortcut("F2", "Rename"),
        new Shortcut("Del", "Delete (asks first)"),
        new Shortcut("F7", "New folder"),
        new Shortcut("Ctrl+U", "Upload the selected local entries"),
        new Shortcut("Ctrl+D", "Download the selected server entries"),
        new Shortcut("Ctrl+Shift+C", "Copy the selected paths"),
        new Shortcut("Shift+F10", "Context menu for the selection"),
        new Shortcut("Ctrl+N", "New connection"),
        new Shortcut("Ctrl+W", "Close the current tab"),
        new Shortcut("Ctrl+Tab", "Next tab"),
        new Shortcut("Ctrl+,", "Settings"),
        new Shortcut("Ctrl+B", "Back up now (selected site or server)"),
        new Shortcut("Ctrl+H", "Switch the server pane between Live and History"),
        new Shortcut("Ctrl+Shift+P", "Pause or resume Insta sync for every site (pause while building)"),
        new Shortcut("Letter keys", "Jump to the next entry starting with that letter"),
    ];

    public ShortcutsDialog()
    {
        InitializeComponent();
        Rows.ItemsSource = All;
    }

    /// <summary>
    /// Keys holds one or more combinations as written, such as "Backspace, Alt+Up", and Action is
    /// the description shown beside it.
    /// </summary>
    public sealed record Shortcut(string Keys, string Action);
}
