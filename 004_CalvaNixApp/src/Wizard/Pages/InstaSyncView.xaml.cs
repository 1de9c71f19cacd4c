/*
 * Code-behind for the Insta sync view; it only loads its markup.
 */
using System.Windows.Controls;

namespace CalvaNix.App.Wizard.Pages;

public partial class InstaSyncView : UserControl
{
    public InstaSyncView() => InitializeComponent();
}
