using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FastOCR.UI;

/// <summary>The copy glyph from the Windows icon font, sized for a button beside its label.</summary>
public sealed class Icon : TextBlock
{
    public Icon()
    {
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        Text = "\uE8C8";
        FontSize = 14;
        VerticalAlignment = VerticalAlignment.Center;
    }
}
