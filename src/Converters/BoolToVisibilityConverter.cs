using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SheetExplorer.Converters;

/// <summary>True shows the element; false or anything else collapses it, so a hidden badge takes no room.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility.Visible;
}

public static class RectExtensions
{
    /// <summary>A copy grown by the amount on every side; the original is left as it is.</summary>
    public static Rect InflateClone(this Rect rect, double amount) => Rect.Inflate(rect, amount, amount);
}
