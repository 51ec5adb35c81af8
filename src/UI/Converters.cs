/*
 * Binding converters that map a bool to element visibility and a decimal's sign to a theme brush
 * looked up in application resources.
 */
namespace BelvoRo.UI;

using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Anything other than a true bool, null included, gives Collapsed, so the element also stops
    /// taking layout space.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => value is bool b && b ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => value is Visibility v && v == Visibility.Visible;
}

/// <summary>Pozitif=yeşil, negatif=kırmızı, sıfır=soluk.</summary>
public sealed class SignToBrushConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // A non-decimal value, such as null or an int, counts as zero and gets the faint brush.
        var v = value is decimal d ? d : 0m;
        var key = v > 0 ? "SuccessTextBrush" : v < 0 ? "DestructiveTextBrush" : "TextFaintBrush";
        // Gray is used if the theme has no brush under that key.
        return Application.Current.TryFindResource(key) as Brush ?? Brushes.Gray;
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
}
