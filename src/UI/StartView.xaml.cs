using System.Windows;
using System.Windows.Controls;

namespace FastOCR.UI;

/// <summary>The start screen: language picker, drop card and Choose file, or the way to add a language.</summary>
public partial class StartView : UserControl
{
    public static readonly DependencyProperty IsDropTargetedProperty =
        DependencyProperty.Register(nameof(IsDropTargeted), typeof(bool), typeof(StartView), new PropertyMetadata(false));

    public StartView()
    {
        InitializeComponent();
    }

    /// <summary>True while a file that would be accepted is dragged over the window.</summary>
    public bool IsDropTargeted
    {
        get => (bool)GetValue(IsDropTargetedProperty);
        set => SetValue(IsDropTargetedProperty, value);
    }

    /// <summary>Choose file, or Add languages when no language is installed.</summary>
    public void FocusPrimary()
    {
        if (AddLanguagesButton.IsVisible)
        {
            AddLanguagesButton.Focus();
            return;
        }
        ChooseButton.Focus();
    }
}
