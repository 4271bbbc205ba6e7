using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace FastOCR.UI;

/// <summary>A grid at least as tall as the viewport of the scroll viewer around it, so its
/// content can spread over a tall window and still scroll in a short one.</summary>
public sealed class ViewportFillGrid : Grid
{
    public ViewportFillGrid()
    {
        Loaded += (_, _) =>
        {
            DependencyObject? parent = VisualTreeHelper.GetParent(this);
            while (parent != null && parent is not ScrollViewer)
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            if (parent is ScrollViewer scroller)
            {
                SetBinding(MinHeightProperty, new Binding(nameof(ScrollViewer.ViewportHeight)) { Source = scroller });
            }
        };
    }
}
