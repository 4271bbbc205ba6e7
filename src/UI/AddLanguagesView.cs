using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FastOCR.Languages;

namespace FastOCR.UI;

/// <summary>Choice, progress and result; the enclosing window owns navigation.</summary>
public partial class AddLanguagesView : UserControl
{
    private AddLanguagesViewModel? attached;

    public AddLanguagesView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Where the keyboard lands when the view appears: search, Cancel, or the
    /// result's primary action.
    /// </summary>
    public void FocusPrimary()
    {
        // Without an attached model the default arm runs and focuses Skip.
        Control? target = attached?.Phase switch
        {
            AddLanguagesPhase.Installing => CancelButton,
            AddLanguagesPhase.Finished => attached.ResultIsSuccess ? DoneButton : TryAgainButton,
            _ => attached?.HasChoices == true ? SearchBox : SkipButton,
        };
        target?.Focus();
    }

    // The View is reused across phases, so the primary control changes without
    // the window ever going away. Re-focus on each phase change.
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching the old model first keeps a replaced model from driving focus in this view.
        if (attached != null) attached.PropertyChanged -= OnModelChanged;
        attached = e.NewValue as AddLanguagesViewModel;
        if (attached != null) attached.PropertyChanged += OnModelChanged;
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AddLanguagesViewModel.Phase))
            Dispatcher.BeginInvoke(FocusPrimary, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        // Down moves into the list; the static disclosure is not a stop, so
        // focus would otherwise be lost. Up keeps its normal caret movement.
        if (e.Key == Key.Down && attached?.VisibleChoices.Count > 0)
        {
            e.Handled = true;
            SearchBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
    }
}
