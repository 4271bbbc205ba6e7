using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FastOCR.UI;

/// <summary>Shows a control only on the screen(s) named by the binding parameter, e.g. "ReadyToProcess,Completed".</summary>
public sealed class ScreenVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Matching is case-insensitive and ignores spaces around each name, so "Completed,
    /// readytoprocess" also works. A value that is not an AppScreen, or a missing parameter,
    /// collapses the control.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is AppScreen screen && parameter is string names &&
        names.Split(',').Any(name => string.Equals(name.Trim(), screen.ToString(), StringComparison.OrdinalIgnoreCase))
            ? Visibility.Visible
            : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public sealed class InverseBoolVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true collapses; false, null or a non-bool value leaves the control visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Collapsed while the value is null or an empty string.</summary>
public sealed class NotNullVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only null and the empty string collapse; whitespace still shows.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is null or "" ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Two-way radio-to-enum binding: the parameter names the enum member.</summary>
public sealed class EnumEqualsConverter : IValueConverter
{
    /// <summary>
    /// Compares the enum's name to the parameter with exact case, so the parameter must be spelled
    /// like the member.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is not null && string.Equals(value.ToString(), parameter as string, StringComparison.Ordinal);

    /// <summary>
    /// Unchecking a radio returns DoNothing, so the source keeps the value the newly checked radio
    /// set. Enum.Parse throws if the name is not a member.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true && parameter is string name && targetType.IsEnum ? Enum.Parse(targetType, name) : Binding.DoNothing;
}

/// <summary>Keeps the file area tall enough that its own scroll engages instead of
/// pushing the drop target away on short windows.</summary>
public sealed class ViewportMinHeightConverter : IValueConverter
{
    /// <summary>
    /// Reserves 52 units for the surrounding chrome; for example, a height of 300 gives 248, and
    /// anything below 52 gives 0.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is double height ? Math.Max(0, height - 52) : 0;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
