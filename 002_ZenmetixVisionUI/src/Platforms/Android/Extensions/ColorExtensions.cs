/*
 * Converts a MAUI colour, whose channels are fractions, into an Android colour by scaling each
 * channel to 0–255 and packing them alpha first.
 */
using Android.Graphics;
using Microsoft.Maui.Graphics;
using AColor = Android.Graphics.Color;

namespace Zenmetix.Vision.UI.Platforms.Android.Extensions;

/// <summary>
/// Extension methods that convert colours between .NET MAUI and Android.
/// </summary>
public static class ColorExtensions
{
    public static AColor ToPlatform(this Microsoft.Maui.Graphics.Color color)
    {
        // Out-of-range channels are clamped, and the cast truncates, so 0.5 gives 127 (from 127.5)
        // and 1.2 gives 255.
        int red = (int)Math.Clamp(color.Red * 255, 0, 255);
        int green = (int)Math.Clamp(color.Green * 255, 0, 255);
        int blue = (int)Math.Clamp(color.Blue * 255, 0, 255);
        int alpha = (int)Math.Clamp(color.Alpha * 255, 0, 255);

        return AColor.Argb(alpha, red, green, blue);
    }
}
