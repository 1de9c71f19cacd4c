/*
 * Code-behind for the backup folder view; it only loads its markup.
 */
using System.Windows.Controls;

namespace CalvaNix.App.Wizard.Pages;

public partial class FolderView : UserControl
{
    public FolderView() => InitializeComponent();
}
