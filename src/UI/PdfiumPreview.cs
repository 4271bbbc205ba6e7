using System.Threading;
using System.Windows.Media.Imaging;
using FastOCR.Pdf;
using FastOCR.UI;

namespace FastOCR.UI;

// Keeping this adapter here means FastOCR.Pdf itself never references the
// System.Windows.Media.Imaging transport type.
public sealed class PdfiumPreviewLoader : IPdfPreviewLoader
{
    public IPdfPreview? Open(string path, string? password)
    {
        PdfOpenResult result = PdfRasterizer.Open(path, password);
        // Any status other than Opened, including a wrong or missing password, yields null with
        // no reason given.
        if (result.Status != PdfOpenStatus.Opened || result.Document is not { } document)
        {
            return null;
        }

        return new PdfiumPreview(document);
    }
}

public sealed class PdfiumPreview : IPdfPreview
{
    // Large enough for a caption, small enough that BitmapSource.Create stays near
    // 7.5 MB of memory; PDFium fits the whole page inside this box.
    private const int MaxDimension = 1400;

    private readonly PdfRasterizer document;
    private readonly object gate;
    private bool disposed;

    public PdfiumPreview(PdfRasterizer document)
    {
        this.document = document;
        gate = new object();
    }

    public int PageCount => document.PageCount;

    public Task<BitmapSource> RenderAsync(int pageIndex, CancellationToken cancellationToken)
    {
        return Task.Run(
            () =>
            {
                RenderedPage rendered;
                // One document is shared by all renders, so page rendering is serialised under
                // this lock, which Dispose also takes.
                lock (gate)
                {
                    // Checked inside the lock so Dispose cannot release the document during a
                    // render.
                    ObjectDisposedException.ThrowIf(disposed, this);
                    // A render queued behind another re-checks cancellation once it gets the lock,
                    // so it does no work if it is no longer wanted.
                    cancellationToken.ThrowIfCancellationRequested();
                    rendered = document.RenderPage(pageIndex, MaxDimension);
                }

                // Bitmap creation happens outside the lock, so the next page can render while this
                // one is copied.
                var bitmap = BitmapSource.Create(
                    rendered.Width,
                    rendered.Height,
                    96,
                    96,
                    System.Windows.Media.PixelFormats.Bgra32,
                    null,
                    rendered.Pixels,
                    rendered.Stride);
                // The bitmap is created on a pool thread. Freezing lets the UI thread use it.
                bitmap.Freeze();

                return bitmap;
            },
            cancellationToken);
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            // The flag is set before disposal, so a second Dispose call returns and a later render
            // throws ObjectDisposedException.
            disposed = true;
            document.Dispose();
        }
    }
}
