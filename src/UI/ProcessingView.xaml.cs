using System.Windows;
using System.Windows.Controls;

namespace FastOCR.UI;

/// <summary>
/// The progress content of the app window: a progress bar, a spinner
/// that turns only while visible, and a cancel button.
/// </summary>
public partial class ProcessingView : UserControl
{
    public ProcessingView()
    {
        InitializeComponent();
        // The spinner starts or stops only when visibility changes, so a hidden view never keeps a
        // looping animation running.
        IsVisibleChanged += (_, _) => UpdateSpinner();
    }

    public void FocusPrimary() => CancelButton.Focus();

    private void UpdateSpinner()
    {
        // Reduced motion, or a hidden spinner: no looping animation at all.
        if (!IsVisible || !SystemParameters.ClientAreaAnimation)
        {
            // Passing null removes the animation, returning the angle to its base value instead of
            // freezing it mid-turn.
            SpinAngle.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
            return;
        }
        SpinAngle.BeginAnimation(
            System.Windows.Media.RotateTransform.AngleProperty,
            new System.Windows.Media.Animation.DoubleAnimation(
                0, 360, System.TimeSpan.FromSeconds(0.9))
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            });
    }
}
