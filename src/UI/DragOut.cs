using System.Windows;

namespace FastOCR.UI;

/// <summary>Drags a finished file out of the window, as Explorer does.</summary>
public static class DragOut
{
    /// <summary>Starts a copy drag of the file at <paramref name="path"/>; returns when the drop ends.</summary>
    public static void Start(DependencyObject source, string path)
    {
        var data = new DataObject(DataFormats.FileDrop, new[] { path });
        DragDrop.DoDragDrop(source, data, DragDropEffects.Copy);
    }
}
