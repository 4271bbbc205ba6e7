// Stands in for the Windows Runtime interop extensions on Linux (net10.0 build): AsTask, which the
// Windows build takes from the SDK projection, and WindowsRuntimeBufferExtensions.AsBuffer. The
// stubbed Windows Runtime calls return Tasks, so AsTask only hands the task on.
using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime;

/// <summary>Stand-in for the Windows Runtime async and buffer extensions.</summary>
public static class WindowsRuntimeExtensions
{
    /// <summary>The operation as a task that stops waiting when <paramref name="cancellationToken"/> fires.</summary>
    public static Task<TResult> AsTask<TResult>(this Task<TResult> operation, CancellationToken cancellationToken) =>
        operation.WaitAsync(cancellationToken);

    /// <summary>A buffer over the whole array; writes into the buffer land in the array.</summary>
    public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source);
}
