/*
 * Code-behind for the recovery sheet view. The print button sends the page's kit sections to the
 * printer helper, and a non-null result is recorded on the kit.
 */
using System.Windows;
using System.Windows.Controls;
using CalvaNix.App.Infrastructure;

namespace CalvaNix.App.Wizard.Pages;

public partial class RecoveryKitView : UserControl
{
    public RecoveryKitView()
    {
        InitializeComponent();
    }

    private void OnPrintClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is RecoveryKitPage page)
        {
            var printed = RecoveryKitPrinter.Print(page.Kit.KitSections);
            if (printed is not null)
            {
                page.Kit.Printed(printed);
            }
        }
    }
}
