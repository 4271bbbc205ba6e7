/*
 * Wraps the native layout library: a version check, a one-shot compose call, and a detector that
 * runs on raw RGB images. Each call hands back a library-owned, NUL-terminated UTF-8 buffer. Take
 * copies that buffer and frees it, then returns the bytes when status is 0 or throws the
 * LayoutException parsed from them otherwise. LayoutDetector keeps its native instance in a
 * SafeHandle, and EnsureLoaded runs before Compose and before each detector is created.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace FastOCR.Layout;

public sealed partial class LayoutException : Exception
{
    public string Code { get; }

    public static LayoutException Unavailable(string message) => new("unavailable", message);
}

/// <summary>
/// PAL over <c>fastocr_layout{_detector,}_*</c>.
/// Every buffer is library memory freed through <c>fastocr_layout_free</c>.
/// </summary>
public static class LayoutNative
{
    public const int ExpectedVersion = 1;

    public static byte[] Compose(byte[] documentJson)
    {
        EnsureLoaded();
        nint output = 0;
        int status;
        unsafe
        {
            fixed (byte* input = documentJson)
            {
                status = LayoutNativeMethods.fastocr_layout_compose(input, (nuint)documentJson.Length, &output);
            }
        }
        return Take(output, status);
    }

    /// <summary>
    /// The first P/Invoke call is what loads the library, so the version call doubles as a load
    /// probe. Load failures and a version other than ExpectedVersion both become unavailable.
    /// </summary>
    public static void EnsureLoaded()
    {
        int version;
        try
        {
            version = LayoutNativeMethods.fastocr_layout_version();
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException
            or BadImageFormatException)
        {
            throw LayoutException.Unavailable("fastocr_layout.dll did not load: " + exception.Message);
        }
        if (version != ExpectedVersion)
        {
            throw LayoutException.Unavailable($"layout version {version}, expected {ExpectedVersion}");
        }
    }

    internal static byte[] Take(nint output, int status)
    {
        // A null pointer fails even with status 0, since there is nothing to read or free.
        if (output == 0)
        {
            throw new LayoutException("internal", "library returned no output");
        }
        try
        {
            var bytes = ReadUtf8(output);
            return status == 0 ? bytes : throw ErrorFrom(bytes);
        }
        finally
        {
            // This runs in finally after ReadUtf8 has copied up to the first NUL, so the returned
            // array outlives the buffer and the free also happens on error.
            LayoutNativeMethods.fastocr_layout_free(output);
        }
    }

    internal static unsafe byte[] ReadUtf8(nint pointer)
    {
        return MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)pointer).ToArray();
    }

    internal static LayoutException ErrorFrom(byte[] json)
    {
        try
        {
            // The code comes from a string error field, or is internal if there is none. The
            // message comes from a string message field, or is empty. Text that is not JSON
            // becomes the message under code internal.
            using var document = JsonDocument.Parse(json);
            return new LayoutException(
                document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                    ? error.GetString()! : "internal",
                document.RootElement.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String
                    ? message.GetString()! : string.Empty);
        }
        catch (JsonException)
        {
            return new LayoutException("internal", Encoding.UTF8.GetString(json));
        }
    }
}

/// <summary>Sole owner of the native detector lifetime. Explicit dispose and Finalize are
/// the fastocr_layout_detector_free path, idempotent through the SafeHandle state, so the
/// free happens even when Dispose is never called. Every native use holds a dangerous
/// reference, so the free cannot race an in-flight detect.</summary>
public sealed class LayoutDetector : IDisposable
{
    private readonly Handle detector;

    /// <summary>
    /// Loads the detector for the manifest and weights; a library that is missing or of another
    /// version, or a detector that will not load, throws <see cref="LayoutException"/>.
    /// </summary>
    public unsafe LayoutDetector(byte[] manifestJson, string weightsPath)
    {
        LayoutNative.EnsureLoaded();
        // The new array is zero-filled, so its extra last byte NUL-terminates the manifest; the
        // weights path is terminated the same way by appending a NUL before encoding.
        var manifest = new byte[manifestJson.Length + 1];
        manifestJson.CopyTo(manifest, 0);
        var weights = Encoding.UTF8.GetBytes(weightsPath + "\0");
        // The handle starts invalid at 0, and if creation fails the constructor throws before Set,
        // so finalization frees nothing.
        detector = new Handle();
        nint failure = 0;
        nint created;
        fixed (byte* manifestPointer = manifest)
        fixed (byte* weightsPointer = weights)
        {
            created = LayoutNativeMethods.fastocr_layout_detector_new(manifestPointer, weightsPointer, &failure);
        }
        if (created == 0)
        {
            throw failure == 0 ? new LayoutException("internal", "library returned no detector") : ErrorOf(failure);
        }
        detector.Set(created);
    }

    public unsafe byte[] Detect(byte[] rgb, int width, int height)
    {
        // The product is computed in long so large sizes cannot wrap; for example, a 2 by 3 image
        // needs exactly 18 bytes.
        if (width <= 0 || height <= 0 || rgb.Length != (long)width * height * 3)
        {
            throw new LayoutException("invalid_input", "rgb length is not width * height * 3");
        }
        var referenced = false;
        try
        {
            // Holding a reference defers the native free from a concurrent Dispose until
            // DangerousRelease. On a detector that is already disposed, this throws
            // ObjectDisposedException.
            detector.DangerousAddRef(ref referenced);
            nint failure = 0;
            int status;
            fixed (byte* input = rgb)
            {
                status = LayoutNativeMethods.fastocr_layout_detect(detector.DangerousGetHandle(),
                    input, (uint)width, (uint)height, &failure);
            }
            // The same out pointer carries the result on success and the error JSON on failure,
            // and Take tells them apart by status.
            return LayoutNative.Take(failure, status);
        }
        finally
        {
            if (referenced)
            {
                detector.DangerousRelease();
            }
        }
    }

    public void Dispose() => detector.Dispose();

    private static LayoutException ErrorOf(nint failure)
    {
        try
        {
            return LayoutNative.ErrorFrom(LayoutNative.ReadUtf8(failure));
        }
        finally
        {
            LayoutNativeMethods.fastocr_layout_free(failure);
        }
    }

    private sealed class Handle : SafeHandle
    {
        public Handle() : base(0, true) { }
        public override bool IsInvalid => handle == 0;
        public void Set(nint value) => SetHandle(value);
        protected override bool ReleaseHandle()
        {
            LayoutNativeMethods.fastocr_layout_detector_free(handle);
            return true;
        }
    }
}

/// <summary>
/// Composed elements name lines by their index into a page's list of these.
/// </summary>
public readonly record struct LayoutLineRef(int Element, int Line);
