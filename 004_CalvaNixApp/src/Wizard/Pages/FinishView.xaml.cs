using System.Windows.Controls;

namespace CalvaNix.App.Wizard.Pages;

public partial class FinishView : UserControl
{
    /// <summary>
    /// All behaviour lives in FinishPage; this view only loads its markup.
    /// </summary>
    public FinishView() => InitializeComponent();
}
