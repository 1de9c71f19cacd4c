using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalvaNix.App.Infrastructure;
using CalvaNix.App.ViewModels;

namespace CalvaNix.App.Views;

/// <summary>
/// One side of the two-pane browser. The grid's multiple selection, its header clicks, its
/// double clicks and drag and drop are not bindable, so they are handed to the pane here.
/// </summary>
public partial class FilePaneView : UserControl
{
    private Point? _dragStart;

    public FilePaneView() => InitializeComponent();

    private FilePaneViewModel? Pane => DataContext as FilePaneViewModel;

    /// <summary>Puts the keyboard in the list, for F6.</summary>
    public void FocusList() => List.Focus();

    /// <summary>Whichever pane holds the keyboard is the one the shortcuts and the status line follow.</summary>
    private void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => Pane?.Activate();

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        Pane?.SetSelection(List.SelectedItems.Cast<object>());

    /// <summary>The pane sorts its own list (folders first), so the grid's sort is replaced by it.</summary>
    private void OnSorting(object sender, DataGridSortingEventArgs e)
    {
        e.Handled = true;
        Pane?.SortByCommand.Execute(e.Column.SortMemberPath);
    }

    private void OnRowDoubleClick(object sender, MouseButtonEventArgs e) =>
        Pane?.OpenCommand.Execute(((DataGridRow)sender).Item);

    /// <summary>A drag starts only from a row already selected, so dragging across rows still selects them.</summary>
    private void OnGridMouseDown(object sender, MouseButtonEventArgs e) =>
        _dragStart = ItemsControl.ContainerFromElement(List, (DependencyObject)e.OriginalSource) is DataGridRow { IsSelected: true }
            ? e.GetPosition(List) : null;

    private void OnGridMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragStart is not { } start || e.LeftButton != MouseButtonState.Pressed || Pane is not { HasSelection: true } pane) return;
        var moved = e.GetPosition(List) - start;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _dragStart = null;
        var payload = new DragPayload(Entries: pane.SelectedEntries.Select(entry => entry.Entry).ToList(),
            FromRemote: pane.IsRemote, FromHistory: pane.IsHistory, Profile: pane.Profile);
        DragDrop.DoDragDrop(List, new DataObject(typeof(DragPayload), payload), DragDropEffects.Copy);
    }

    /// <summary>A drop lands in the folder on show: rows from a pane of this window, or files from Explorer.</summary>
    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (Pane is not { DropHandler: { } handler } pane) return;
        if (e.Data.GetData(typeof(DragPayload)) is DragPayload payload)
            await handler.DropAsync(pane, pane.Path, payload);
        else if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            await handler.DropExplorerFilesAsync(pane, pane.Path, files);
    }
}
