using System.Windows;
using System.Windows.Automation;

namespace FastOCR.UI;

/// <summary>
/// A small two-button confirmation dialog whose accessible name, title, and
/// button labels are the caller-provided strings, so screen readers announce
/// exactly what you see.
/// </summary>
public partial class MessageDialog : Window
{
    private MessageDialog(string title, string message, string confirmLabel, string? cancelLabel)
    {
        InitializeComponent();

        TitleText.Text = title;
        MessageText.Text = message;

        ConfirmButton.Content = confirmLabel;
        AutomationProperties.SetName(ConfirmButton, confirmLabel);

        if (cancelLabel is null)
        {
            CancelButton.Visibility = Visibility.Collapsed;
            // With no cancel button, Escape clicks the confirm button, so OnConfirm runs and Show
            // returns true.
            ConfirmButton.IsCancel = true;
        }
        else
        {
            CancelButton.Content = cancelLabel;
            AutomationProperties.SetName(CancelButton, cancelLabel);
        }

        AutomationProperties.SetName(this, title);
        // The chrome reads ThemeManager.Current when the window loads, not when it is constructed.
        Loaded += (_, _) => ThemeManager.ApplyWindowChrome(this, ThemeManager.Current);
    }

    /// <summary>
    /// Shows the dialog and reports whether the user confirmed it. When cancelLabel
    /// is null there is no refusal, so the dialog has a single acknowledging button
    /// and Escape counts as acknowledgement too.
    /// </summary>
    public static bool Show(Window? owner, string title, string message, string confirmLabel, string? cancelLabel)
    {
        var dialog = new MessageDialog(title, message, confirmLabel, cancelLabel);
        // WPF throws when Owner is a window that has never been shown, so a hidden owner falls
        // back to centring on screen.
        if (owner is not null && owner.IsVisible)
        {
            dialog.Owner = owner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // Closing from the title bar leaves DialogResult null, which counts as not confirmed.
        return dialog.ShowDialog() == true;
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
