// Stand-in for WinRT's Windows.Foundation, which exists only on Windows.
namespace Windows.Foundation;

/// <summary>A rectangle in pixels.</summary>
public readonly record struct Rect(double X, double Y, double Width, double Height);
