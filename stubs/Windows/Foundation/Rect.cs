// Stands in for Windows.Foundation.Rect on Linux (net10.0 build): a word's box in pixels.
namespace Windows.Foundation;

/// <summary>Stand-in for the Windows Runtime rectangle: left, top, width and height.</summary>
public readonly record struct Rect(double X, double Y, double Width, double Height);
