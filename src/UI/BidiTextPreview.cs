/*
 * Displays a plain string as read-only rich text, giving each line its own reading direction.
 * Assigning Text fires the property callback, which calls Rebuild. Rebuild takes the line list and
 * per-line direction flags from TextDirection.Paragraphs, replaces the whole document and scrolls
 * back to the top. Theme foreground and font come from resource keys rather than fixed values.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace FastOCR.UI;

/// <summary>Extracted text shown like WordPad: each paragraph carries its own direction.</summary>
public sealed class BidiTextPreview : RichTextBox
{
    /// <summary>
    /// The callback runs only when the value actually changes, so the empty default never triggers
    /// a rebuild on its own.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(BidiTextPreview),
            new PropertyMetadata(string.Empty, (d, _) => ((BidiTextPreview)d).Rebuild()));

    public BidiTextPreview()
    {
        IsReadOnly = true;
        IsReadOnlyCaretVisible = true;
        BorderThickness = new Thickness(0);
        Background = Brushes.Transparent;
        Padding = new Thickness(9, 10, 9, 10);
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        FontSize = 13;
        // A resource reference keeps following the brush if the resource is swapped at runtime.
        SetResourceReference(ForegroundProperty, "ForegroundBrush");
        SetResourceReference(FontFamilyProperty, "FontRegular");
        AutomationProperties.SetName(this, "Extracted text preview");
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private void Rebuild()
    {
        // A fresh document on each change means no old paragraphs or formatting survive, and an
        // empty Text still yields one empty paragraph.
        var document = new FlowDocument { PagePadding = new Thickness(0), LineHeight = 20 };
        foreach (var (paragraph, rtl) in TextDirection.Paragraphs(Text))
            document.Blocks.Add(new Paragraph(new Run(paragraph))
            {
                Margin = new Thickness(0),
                FlowDirection = rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                TextAlignment = TextAlignment.Left
            });
        Document = document;
        // Returns the view to the start of the newly built text.
        ScrollToHome();
    }
}
