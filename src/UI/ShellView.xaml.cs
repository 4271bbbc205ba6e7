using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace FastOCR.UI;

/// <summary>
/// The single-window shell hosting the header and the state-driven screens. It listens for
/// the model's screen changes to move focus, announces the model's messages, and owns
/// drag-and-drop.
/// </summary>
public partial class ShellView : UserControl
{
    private MainViewModel attached;

    public ShellView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        DragEnter += OnDrag;
        DragOver += OnDrag;
        DragLeave += (_, _) => StartScreen.IsDropTargeted = false;
        Drop += OnDrop;
    }

    /// <summary>The start screen.</summary>
    public StartView Start => StartScreen;

    /// <summary>The result screen.</summary>
    public ResultView Result => ResultScreen;

    /// <summary>Move keyboard focus to the current screen's primary control.</summary>
    public void FocusPrimary()
    {
        switch ((DataContext as MainViewModel)?.Screen)
        {
            case AppScreen.Start: StartScreen.FocusPrimary(); break;
            case AppScreen.Processing: ProcessingScreen.FocusPrimary(); break;
            case AppScreen.Result: ResultScreen.FocusPrimary(); break;
            // Failed and Password share the failure screen, as in the XAML triggers; any other
            // state leaves focus where it is.
            case AppScreen.Failed or AppScreen.Password: FailureScreen.FocusPrimary(); break;
        }
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhook the previous model so it stops moving focus and announcing through this view.
        if (attached is not null)
        {
            attached.PropertyChanged -= OnModelChanged;
            attached.Announcement -= OnAnnouncement;
        }

        attached = e.NewValue as MainViewModel;

        if (attached is not null)
        {
            attached.PropertyChanged += OnModelChanged;
            attached.Announcement += OnAnnouncement;
        }
    }

    private void OnModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.Screen))
        {
            // Deferred at Input priority so the Screen-bound visibility triggers apply first;
            // focusing a screen that is still collapsed would fail.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                (Action)FocusPrimary);
        }
    }

    private void OnAnnouncement(string message)
    {
        // A peer may not exist until one is created; without it the notification cannot be raised.
        var peer = UIElementAutomationPeer.FromElement(this)
                   ?? UIElementAutomationPeer.CreatePeerForElement(this);

        // ImportantMostRecent lets a newer status message supersede one still queued.
        peer?.RaiseNotificationEvent(
            AutomationNotificationKind.ActionCompleted,
            AutomationNotificationProcessing.ImportantMostRecent,
            message,
            "FastOCR.Status");
    }

    /// <summary>A single file from a drag; anything else is not accepted.</summary>
    private bool TryGetDroppedFile(DragEventArgs e, out string file)
    {
        file = string.Empty;

        if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
            e.Data.GetData(DataFormats.FileDrop) is string[] items)
        {
            return DocumentFiles.TryGetSingleFile(items, out file);
        }

        return false;
    }

    private void OnDrag(object sender, DragEventArgs e)
    {
        // Same single-file test as the drop, so the cursor and highlight match what a drop would
        // open.
        var accepted = TryGetDroppedFile(e, out _);
        e.Effects = accepted ? DragDropEffects.Copy : DragDropEffects.None;
        StartScreen.IsDropTargeted = accepted;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // Cleared on every drop, accepted or not.
        StartScreen.IsDropTargeted = false;
        e.Handled = true;

        if (TryGetDroppedFile(e, out var file))
        {
            // Dispatched so the drop's input handling completes before navigation, which
            // immediately moves keyboard focus.
            Dispatcher.BeginInvoke(new Action(() => (DataContext as MainViewModel)?.Open(file)));
        }
    }
}
