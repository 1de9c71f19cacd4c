using System.Windows.Controls;

namespace CalvaNix.App.Wizard.Pages;

public partial class PassphraseView : UserControl
{
    /// <summary>
    /// All behaviour lives in PassphrasePage; the key is bound as plain text, so no code is needed.
    /// </summary>
    public PassphraseView() => InitializeComponent();
}
