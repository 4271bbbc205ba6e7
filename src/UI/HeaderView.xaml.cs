using System.Windows.Controls;

namespace FastOCR.UI;

/// <summary>The window's header: the name, the web link, New document and the menu.</summary>
public partial class HeaderView : UserControl
{
    public HeaderView()
    {
        InitializeComponent();
    }
}
