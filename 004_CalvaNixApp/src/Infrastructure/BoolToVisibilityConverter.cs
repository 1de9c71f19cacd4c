/*
 * Turns a bool into Visible or Collapsed and back for bindings, with Inverse flipping both
 * directions.
 */
using System.Windows;
using System.Windows.Data;

namespace CalvaNix.App.Infrastructure;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public bool Inverse { get; init; }

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        bool show = value is true;
        // Any value that is not exactly true, null included, counts as false, so with Inverse set
        // it gives Visible.
        return (show != Inverse) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        bool show = value is Visibility v && v == Visibility.Visible;
        return show != Inverse;
    }
}
