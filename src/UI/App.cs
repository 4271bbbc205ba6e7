using System.Windows;

namespace FastOCR.UI;

/// <summary>The WPF application.</summary>
public sealed class App : Application
{
}
