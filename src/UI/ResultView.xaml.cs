using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FastOCR.Export;
using WinPoint = System.Windows.Point;

namespace FastOCR.UI;

/// <summary>
/// The ready content of the app window: the PDF and Text cards, shown
/// side by side when there is room (840 dp and up), otherwise one at a
/// time under a switch that follows the view model's narrow card.
/// </summary>
public partial class ResultView : UserControl
{
    public const double SideBySideThreshold = 840;

    /// <summary>True when PDF and Text are side by side, false when the
    /// switch arrangement is showing.</summary>
    public bool IsSideBySide { get; private set; }

    public ResultView()
    {
        InitializeComponent();
        SizeChanged += (_, _) => ApplyLayout();
        DataContextChanged += OnDataContextChanged;
    }

    public void FocusPrimary()
    {
        if (DataContext is MainViewModel model && model.IsNoText)
        {
            return;   // no artifacts to export or drag on an image-only result
        }
        SavePdfButton.Focus();
    }

    private MainViewModel? attached;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (attached is not null)
        {
            // Unhooking the old model keeps a replaced view model from still driving this view's
            // layout.
            attached.PropertyChanged -= OnModelChanged;
        }
        attached = e.NewValue as MainViewModel;
        if (attached is not null)
        {
            attached.PropertyChanged += OnModelChanged;
        }
        ApplyLayout();
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name means every property changed, so the layout is reapplied as well.
        if (e.PropertyName is nameof(MainViewModel.NarrowCard)
            or nameof(MainViewModel.IsNoText) or null)
        {
            ApplyLayout();
        }
    }

    private void ApplyLayout()
    {
        if (ActualWidth <= 0)
        {
            // Before the first layout the width is 0, and applying now would pick the narrow
            // arrangement by mistake.
            return;   // not yet laid out; the deferred SizeChanged will run it
        }

        // The cards' width: the view's width less 28 dp side padding on
        // each side, floored at 0 and capped at 1040 dp.
        double cardW = Math.Min(Math.Max(ActualWidth - 56, 0), 1040);
        // Example: a 900 dp view gives 844 dp of cards, so side by side; 880 dp gives 824, so the
        // switch shows.
        IsSideBySide = cardW >= SideBySideThreshold;

        if (IsSideBySide)
        {
            SwitchHost.Visibility = Visibility.Collapsed;
            PdfCard.Visibility = Visibility.Visible;
            TextCard.Visibility = Visibility.Visible;
            Grid.SetColumn(TextCard, 1);
            // The 13 dp left margin is the gap between the cards; it is cleared when the Text card
            // moves to column 0.
            TextCard.Margin = new Thickness(13, 0, 0, 0);
            SecondColumn.Width = new GridLength(1, GridUnitType.Star);
        }
        else
        {
            SwitchHost.Visibility = Visibility.Visible;
            // One card is always visible: the PDF card unless the
            // narrow card is Text.
            bool ShowPdf() =>
                (DataContext as MainViewModel)?.NarrowCard != ResultCard.Text;
            PdfCard.Visibility = ShowPdf() ? Visibility.Visible : Visibility.Collapsed;
            TextCard.Visibility = ShowPdf() ? Visibility.Collapsed : Visibility.Visible;
            Grid.SetColumn(TextCard, 0);
            TextCard.Margin = new Thickness(0);
            // Collapsing the second column to 0 lets the single visible card take the full width.
            SecondColumn.Width = new GridLength(0, GridUnitType.Pixel);
        }
    }

    // ----- Save as (the arrow menu) -----

    private void OnSaveAsClick(object sender, RoutedEventArgs e)
    {
        // Setting the target each time places the menu under the Save as button on a plain left
        // click, which does not open a context menu by itself.
        SaveAsMenu.PlacementTarget = SaveAsButton;
        SaveAsMenu.IsOpen = true;
    }

    private ArtifactKind KindOf(object sender) =>
        sender == PdfDrag ? ArtifactKind.Pdf : ArtifactKind.Text;

    // ----- Drag-and-drop (drag wins, tap saves) ---

    private WinPoint dragStart;
    private bool mouseDown;
    private bool dragged;

    private void OnDragChipDown(object sender, MouseButtonEventArgs e)
    {
        dragStart = e.GetPosition(this);
        mouseDown = true;
        dragged = false;
    }

    private void OnDragChipMove(object sender, MouseEventArgs e)
    {
        if (!mouseDown || e.LeftButton != MouseButtonState.Pressed
            || DataContext is not MainViewModel model)
        {
            return;
        }
        var offset = e.GetPosition(this) - dragStart;
        if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        // Clearing the pressed flag here starts at most one drag per press, and marks the click
        // that follows as part of the drag.
        mouseDown = false;
        dragged = true;
        // Staging the file can fail before the drag starts (a full
        // temp directory); that is reported rather than thrown.
        try
        {
            // StageDragFile writes the artifact to disk first, so the drag carries a real file.
            DragOut.Start((DependencyObject)sender, model.StageDragFile(KindOf(sender)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            model.ReportDragFailure(ex);
        }
    }

    private void OnDragChipReset(object sender, MouseEventArgs e)
    {
        // Leaving the chip forgets a pending press, so a later release elsewhere is not taken for
        // a drag.
        mouseDown = false;
        dragged = false;
    }

    private void OnDragChipClick(object sender, RoutedEventArgs e)
    {
        // A press that became a drag ends in a synthesized click, which is swallowed
        // (drag wins, tap saves); a plain tap saves.
        bool pending = dragged;
        mouseDown = false;
        dragged = false;
        if (!pending)
        {
            (DataContext as MainViewModel)?.Save(KindOf(sender));
        }
    }
}
