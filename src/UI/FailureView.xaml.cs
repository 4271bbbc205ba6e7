using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FastOCR.UI;

/// <summary>The failure screen, which also asks for a PDF's password.</summary>
public partial class FailureView : UserControl
{
    public FailureView()
    {
        InitializeComponent();
    }

    /// <summary>The password box when one is asked for, else the first action offered.</summary>
    public void FocusPrimary()
    {
        Control target = PasswordPanel.IsVisible ? PasswordInput
            : RetryButton.IsVisible ? RetryButton
            : AddLanguagesButton.IsVisible ? AddLanguagesButton
            : ChooseButton;
        target.Focus();
    }

    private void OnUnlock(object sender, RoutedEventArgs e) => SubmitPassword();

    private void OnPasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            SubmitPassword();
        }
    }

    private void SubmitPassword()
    {
        // The box is a PasswordBox so the password never sits in a bound string property.
        (DataContext as MainViewModel)?.SubmitPassword(PasswordInput.Password);
        PasswordInput.Clear();
    }
}
