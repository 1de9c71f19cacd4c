using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CalvaNix.Storage.RecoveryKit;

namespace CalvaNix.App.Infrastructure;

/// <summary>
/// Prints the recovery sheet with the standard Windows dialog. The sheet is a separate
/// <see cref="FlowDocument"/> with explicit black-on-white values rather than a print of the
/// screen.
/// </summary>
public static class RecoveryKitPrinter
{
    /// <summary>Shows the dialog and prints; returns the chosen queue's full name, or null.</summary>
    public static string? Print(IReadOnlyList<KitSection> sections)
    {
        var dialog = new PrintDialog();
        // Cancelling or closing the dialog returns null and builds nothing.
        if (dialog.ShowDialog() != true)
            return null;

        var document = BuildDocument(sections);
        // Pages take the printer's printable area, so the size follows the chosen paper, not the
        // screen.
        document.PageWidth = dialog.PrintableAreaWidth;
        document.PageHeight = dialog.PrintableAreaHeight;
        document.PagePadding = new Thickness(60);
        // The column width matches the page, so FlowDocument lays out one column instead of
        // splitting the sheet into several.
        document.ColumnWidth = dialog.PrintableAreaWidth;

        dialog.PrintDocument(
            ((IDocumentPaginatorSource)document).DocumentPaginator,
            "BugOut Backup recovery sheet");
        // Read after printing, so it names the queue the user picked in the dialog.
        return dialog.PrintQueue.FullName;
    }

    /// <summary>The sheet without printing it.</summary>
    public static FlowDocument BuildDocument(IReadOnlyList<KitSection> sections)
    {
        // The colours are set explicitly, so a dark app theme cannot give the sheet white text on
        // white paper.
        var document = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
            Foreground = Brushes.Black,
            Background = Brushes.White,
        };

        document.Blocks.Add(new Paragraph(new Run("BugOut Backup recovery sheet"))
        {
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 12),
        });

        foreach (var section in sections)
        {
            document.Blocks.Add(new Paragraph(new Run(section.Heading))
            {
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 14, 0, 4),
            });

            foreach (var line in section.Lines)
            {
                var paragraph = new Paragraph(new Run(line)) { Margin = new Thickness(0, 0, 0, 2) };

                // Command lines are printed fixed width and indented.
                if (line.StartsWith("$ ", StringComparison.Ordinal))
                {
                    // Fixed width keeps a command's spaces and characters readable enough to type
                    // back exactly.
                    paragraph.FontFamily = new FontFamily("Consolas");
                    paragraph.Margin = new Thickness(16, 2, 0, 2);
                }

                document.Blocks.Add(paragraph);
            }
        }

        return document;
    }
}
