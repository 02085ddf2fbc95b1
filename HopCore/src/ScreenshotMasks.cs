/*
 * Paints masked regions of a raw BGRA screenshot a dark opaque grey. Apply first checks that the
 * buffer holds exactly width × height × 4 bytes and that the pixel size matches the CSS viewport
 * times the device scale within 2 pixels. It then scales each mask from CSS to device pixels, pads
 * it by 2 pixels on each side, clamps it to the image and fills it.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace Hop.Core;

public static class ScreenshotMasks
{
    public static void Apply(
        byte[] bgra,
        int width,
        int height,
        int cssWidth,
        int cssHeight,
        double deviceScale,
        IReadOnlyList<ScreenshotMask> masks)
    {
        // The checked multiply throws OverflowException instead of returning false for huge
        // dimensions; the 2-pixel tolerance allows for rounding of fractional scales.
        var valid = width > 0 && height > 0 && cssWidth > 0 && cssHeight > 0 &&
            deviceScale > 0 && double.IsFinite(deviceScale) &&
            bgra.Length == checked(4L * width * height) &&
            Math.Abs(width - cssWidth * deviceScale) <= 2 &&
            Math.Abs(height - cssHeight * deviceScale) <= 2;
        if (!valid) throw new InvalidDataException("Screenshot viewport changed.");
        foreach (var mask in masks)
        {
            if (!double.IsFinite(mask.Left) || !double.IsFinite(mask.Top) || !double.IsFinite(mask.Right) ||
                !double.IsFinite(mask.Bottom) || mask.Left >= mask.Right || mask.Top >= mask.Bottom)
                throw new InvalidDataException("Invalid screenshot mask.");
            // Example at scale 2: Left 10.3 gives floor(20.6) − 2 = 18 and Right 50.1 gives
            // ceil(100.2) + 2 = 103; a mask wholly off-screen clamps to an empty range and paints
            // nothing.
            var left = (int)Math.Clamp(Math.Floor(mask.Left * deviceScale) - 2, 0, width);
            var top = (int)Math.Clamp(Math.Floor(mask.Top * deviceScale) - 2, 0, height);
            var right = (int)Math.Clamp(Math.Ceiling(mask.Right * deviceScale) + 2, 0, width);
            var bottom = (int)Math.Clamp(Math.Ceiling(mask.Bottom * deviceScale) + 2, 0, height);
            for (var y = top; y < bottom; y++)
                for (var x = left; x < right; x++)
                {
                    // Row-major offset: each row is width pixels of 4 bytes each.
                    var pixel = (y * width + x) * 4;
                    // Blue, green and red are set to 20 and alpha to 255, so masked areas stay
                    // opaque.
                    bgra[pixel] = bgra[pixel + 1] = bgra[pixel + 2] = 20; bgra[pixel + 3] = 255;
                }
        }
    }
}
