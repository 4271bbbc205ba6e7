using System.ComponentModel;
using System.Windows;

namespace FastOCR.UI;

/// <summary>The single FastOCR window, hosting the shell with the model as its data context.</summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel model;
    private readonly IDialogs dialogs;

    public MainWindow(MainViewModel model, IDialogs dialogs)
    {
        this.model = model;
        this.dialogs = dialogs;
        InitializeComponent();
        Shell.DataContext = model;
        // The title bar can be coloured only once the window has a handle.
        SourceInitialized += (_, _) => ThemeManager.ApplyWindowChrome(this, ThemeManager.Current);
        Loaded += (_, _) => Shell.FocusPrimary();
    }

    /// <summary>Asks before closing on a result that has not been saved.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (model.HasUnsavedResult)
        {
            // As for the model's own leave prompt, a running export stops first, so its save
            // dialog cannot open on top of this one.
            model.CancelExport();
            e.Cancel = !dialogs.Confirm(MainViewModel.LeaveTitle, MainViewModel.LeaveMessage, "Discard and Close");
        }
        base.OnClosing(e);
    }
}
