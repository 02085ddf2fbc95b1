namespace Hop.Core;

/// <summary>A region in CSS pixels to obscure before a screenshot leaves the browser.</summary>
public readonly record struct ScreenshotMask(double Left, double Top, double Right, double Bottom);
