using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalvaNix.App.ViewModels;

namespace CalvaNix.App.Views;

/// <summary>
/// The tree of hosting accounts and their sites. A tree's selection cannot be bound, so it is
/// handed to the view model here, and a right click selects the node it lands on first.
/// </summary>
public partial class SitesTreeView : UserControl
{
    public SitesTreeView() => InitializeComponent();

    private SitesTreeViewModel? Tree => DataContext as SitesTreeViewModel;

    private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (Tree is { } tree) tree.SelectedNode = e.NewValue;
    }

    /// <summary>
    /// Every node up the path sees a double click; only the selected one opens.
    /// </summary>
    private void OnNodeDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is TreeViewItem { IsSelected: true } item) Tree?.ConnectCommand.Execute(item.DataContext);
    }

    private void OnRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var element = e.OriginalSource as DependencyObject;
        while (element is Visual and not TreeViewItem) element = VisualTreeHelper.GetParent(element);
        if (element is TreeViewItem item) item.IsSelected = true;
    }
}
