/*
 * A disposable preview with a page count and rendering, plus a loader that opens one by path and
 * optional password.
 */
using System.Windows.Media.Imaging;

namespace FastOCR.UI;

public interface IPdfPreview : IDisposable
{
    int PageCount { get; }
    Task<BitmapSource> RenderAsync(int pageIndex, CancellationToken cancellationToken);
}

public interface IPdfPreviewLoader
{
    IPdfPreview Open(string path, string? password);
}
