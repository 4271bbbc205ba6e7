/*
 * Hosts the add-languages view model in a modal window, forwarding a one-second timer tick to the
 * model and closing when the model raises CloseRequested. Closing by any route stops the timer,
 * detaches that handler and cancels the model, while Escape asks the model to dismiss instead of
 * closing directly.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace FastOCR.UI;

public partial class AddLanguagesDialog : Window
{
    private readonly AddLanguagesViewModel model;
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(1) };

    public AddLanguagesDialog(AddLanguagesViewModel model)
    {
        this.model = model;
        DataContext = model;
        InitializeComponent();
        model.CloseRequested += Close;
        clock.Tick += (_, _) => model.Tick();
        clock.Start();
        Loaded += (_, _) =>
        {
            ThemeManager.ApplyWindowChrome(this, ThemeManager.Current);
            Body.FocusPrimary();
        };
    }

    public AddLanguagesView View => Body;

    public static void Show(Window? owner, AddLanguagesViewModel model)
    {
        var dialog = new AddLanguagesDialog(model);
        // An owner that is not visible is skipped, and the dialog centres on screen instead.
        if (owner != null && owner.IsVisible) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Runs on every close path, including one triggered by the model itself.
        clock.Stop();
        model.CloseRequested -= Close;
        model.Cancel();
        base.OnClosing(e);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            model.Dismiss();
        }
    }
}
