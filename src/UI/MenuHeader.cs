using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace FastOCR.UI;

/// <summary>
/// Gives a toolbar menu header a single automation name with no mnemonic markers.
///
/// When enabled on an AccessText, every TextBlock among its direct visual children
/// is given the header text with the "_" markers stripped. Screen readers then find
/// the cleaned name on the element that carries the text.
/// </summary>
public static class MenuHeader
{
    public static readonly DependencyProperty CleanAutomationProperty =
        DependencyProperty.RegisterAttached(
            "CleanAutomation",
            typeof(bool),
            typeof(MenuHeader),
            new PropertyMetadata(false, OnChanged));

    public static bool GetCleanAutomation(DependencyObject d)
    {
        return (bool)d.GetValue(CleanAutomationProperty);
    }

    public static void SetCleanAutomation(DependencyObject d, bool value)
    {
        d.SetValue(CleanAutomationProperty, value);
    }

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only switching the property on does anything; setting it back to false leaves names
        // already assigned in place.
        if (d is not AccessText text ||
            e.NewValue is not true)
        {
            return;
        }

        // Children can be rebuilt when the element reloads, so the names are set again on every
        // Loaded.
        text.Loaded += (_, _) => Apply(text);
        // Loaded has already fired for an element that is on screen, so apply now as well.
        if (text.IsLoaded)
        {
            Apply(text);
        }
    }

    private static void Apply(AccessText text)
    {
        // Every underscore is removed, including a doubled "__" meant as a literal one, so "_File"
        // and "F__ile" become "File" and "File".
        var name = text.Text.Replace("_", string.Empty);
        // Only direct children are visited; a TextBlock nested deeper keeps its own name.
        var count = VisualTreeHelper.GetChildrenCount(text);
        for (var i = 0; i < count; i++)
        {
            if (VisualTreeHelper.GetChild(text, i) is not TextBlock block)
            {
                continue;
            }

            AutomationProperties.SetName(block, name);
        }
    }
}
