/*
 * Builds a set of theme colors from one base color and writes them into the application's resource
 * dictionary. Derive parses hex input and converts the base to HSL. It then shifts only the
 * lightness, clamped to 0..1, to get darker and lighter variants. Text is black or white by
 * perceived brightness unless a text color is supplied. That text color then drives translucent
 * variants for disabled, pressed and inactive states. ApplyPalette takes the result of Derive.
 */
namespace Zenmetix.Vision.Model.Helpers;

public static class ColorPaletteHelper
{
    /// <summary>
    /// Lightness offsets on the 0..1 HSL scale; negative values darken, so -0.1 turns l=0.5 into
    /// 0.4.
    /// </summary>
    const double PrimaryColor1LightnessOffset = -0.03;
    const double ButtonColorLightnessOffset = -0.1;
    const double CreateColorLightnessOffset = -0.06;
    const double CreateColorRightLightnessOffset = 0.21;
    const double SwitchThumbDarkenOffset = -0.2;

    /// <summary>
    /// Every color defaults to transparent except the text color (white) and the placeholder (a
    /// gray), so an instance built without Derive still has visible text.
    /// </summary>
    public sealed class DerivedPalette
    {
        public Microsoft.Maui.Graphics.Color LightPrimaryColor { get; init; } = Microsoft.Maui.Graphics.Colors.Transparent;
        public Microsoft.Maui.Graphics.Color LightPrimaryColor1 { get; init; } = Microsoft.Maui.Graphics.Colors.Transparent;
        public Microsoft.Maui.Graphics.Color LightButtonColor { get; init; } = Microsoft.Maui.Graphics.Colors.Transparent;
        public Microsoft.Maui.Graphics.Color LightCreateColor { get; init; } = Microsoft.Maui.Graphics.Colors.Transparent;
        public Microsoft.Maui.Graphics.Color LightCreateColorRight { get; init; } = Microsoft.Maui.Graphics.Colors.Transparent;
        public Microsoft.Maui.Graphics.Color LoadingOverlayColor { get; init; } = Microsoft.Maui.Graphics.Colors.Transparent;
        public Microsoft.Maui.Graphics.Color SwitchActiveThumbColor { get; init; } = Microsoft.Maui.Graphics.Colors.Transparent;
        public Microsoft.Maui.Graphics.Color TextOnPrimaryColor { get; init; } = Microsoft.Maui.Graphics.Colors.White;
        public Microsoft.Maui.Graphics.Color InactiveTabIndicatorColor { get; init; } = Microsoft.Maui.Graphics.Colors.Transparent;
        public Microsoft.Maui.Graphics.Color DisabledTextOnPrimaryColor { get; init; } = Microsoft.Maui.Graphics.Colors.Transparent;
        public Microsoft.Maui.Graphics.Color DisabledBorderOnPrimaryColor { get; init; } = Microsoft.Maui.Graphics.Colors.Transparent;
        public Microsoft.Maui.Graphics.Color PointerPressedOverlayColor { get; init; } = Microsoft.Maui.Graphics.Colors.Transparent;
        public Microsoft.Maui.Graphics.Color PlaceholderOnPrimaryColor { get; init; } = Microsoft.Maui.Graphics.Color.FromArgb("#999999");
    }

    /// <summary>
    /// Returns null when the base hex is blank or does not parse. A blank or unparsable font color
    /// only drops the override, so the text falls back to automatic black or white.
    /// </summary>
    public static DerivedPalette? Derive(string? hex, string? fontColorHex = null)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        Microsoft.Maui.Graphics.Color? color = TryParseHex(hex);
        if (color is null) return null;
        Microsoft.Maui.Graphics.Color? textColor = string.IsNullOrWhiteSpace(fontColorHex) ? null : TryParseHex(fontColorHex);
        return Derive(color, textColor);
    }

    public static DerivedPalette Derive(Microsoft.Maui.Graphics.Color baseColor, Microsoft.Maui.Graphics.Color? textColorOverride = null)
    {
        (double h, double s, double l) = RgbToHsl(baseColor);
        Microsoft.Maui.Graphics.Color textColor = textColorOverride ?? (ShouldUseDarkText(baseColor) ? Microsoft.Maui.Graphics.Colors.Black : Microsoft.Maui.Graphics.Colors.White);

        // Neutral mid grays get a white placeholder so it stays distinct from the text. Black,
        // white and colored text get the fixed gray.
        Microsoft.Maui.Graphics.Color placeholderColor = IsGrayish(textColor) ? Microsoft.Maui.Graphics.Colors.White : Microsoft.Maui.Graphics.Color.FromArgb("#999999");

        return new DerivedPalette
        {
            LightPrimaryColor = baseColor,
            LightPrimaryColor1 = HslToRgb(h, s, Clamp01(l + PrimaryColor1LightnessOffset)),
            LightButtonColor = HslToRgb(h, s, Clamp01(l + ButtonColorLightnessOffset)),
            LightCreateColor = HslToRgb(h, s, Clamp01(l + CreateColorLightnessOffset)),
            // Guard against saturation at the top of the lightness range — offsets are scaled down by how close l is to 1
            LightCreateColorRight = HslToRgb(h, s, Clamp01(l + ScaledOffset(l, CreateColorRightLightnessOffset))),
            LoadingOverlayColor = baseColor.WithAlpha(0.6f),
            SwitchActiveThumbColor = HslToRgb(h, s, Clamp01(l + SwitchThumbDarkenOffset)),
            TextOnPrimaryColor = textColor,
            InactiveTabIndicatorColor = textColor.WithAlpha(0.2f),
            DisabledTextOnPrimaryColor = textColor.WithAlpha(0.5f),
            DisabledBorderOnPrimaryColor = textColor.WithAlpha(0.33f),
            PointerPressedOverlayColor = textColor.WithAlpha(0.13f),
            PlaceholderOnPrimaryColor = placeholderColor
        };
    }

    /// <summary>
    /// Caps the lift at 45% of the room left above l. At l=0.5 the cap is 0.225, so the full 0.21
    /// applies. At l=0.8 the cap of 0.09 wins, giving 0.89 instead of reaching white.
    /// </summary>
    static double ScaledOffset(double currentL, double desiredOffset)
    {
        double headroom = 1.0 - currentL;
        return Math.Min(desiredOffset, headroom * 0.45);
    }

    /// <summary>
    /// True only when all three 0-255 channels are equal and strictly between 30 and 220, which
    /// excludes pure black and white.
    /// </summary>
    static bool IsGrayish(Microsoft.Maui.Graphics.Color color)
    {
        int r = (int)Math.Round(color.Red * 255);
        int g = (int)Math.Round(color.Green * 255);
        int b = (int)Math.Round(color.Blue * 255);
        return r == g && g == b && r is > 30 and < 220;
    }

    /// <summary>
    /// Does nothing when there is no current Application. TextOnPrimaryColor is stored under the
    /// LightTextColor key.
    /// </summary>
    public static void ApplyPalette(DerivedPalette palette)
    {
        Microsoft.Maui.Controls.ResourceDictionary? appResources = Microsoft.Maui.Controls.Application.Current?.Resources;
        if (appResources is null) return;

        appResources["LightPrimaryColor"] = palette.LightPrimaryColor;
        appResources["LightPrimaryColor1"] = palette.LightPrimaryColor1;
        appResources["LightButtonColor"] = palette.LightButtonColor;
        appResources["LightCreateColor"] = palette.LightCreateColor;
        appResources["LightCreateColorRight"] = palette.LightCreateColorRight;
        appResources["LightTextColor"] = palette.TextOnPrimaryColor;
        appResources["LoadingOverlayColor"] = palette.LoadingOverlayColor;
        appResources["SwitchActiveThumbColor"] = palette.SwitchActiveThumbColor;
        appResources["InactiveTabIndicatorColor"] = palette.InactiveTabIndicatorColor;
        appResources["DisabledTextOnPrimaryColor"] = palette.DisabledTextOnPrimaryColor;
        appResources["DisabledBorderOnPrimaryColor"] = palette.DisabledBorderOnPrimaryColor;
        appResources["PointerPressedOverlayColor"] = palette.PointerPressedOverlayColor;
        appResources["PlaceholderOnPrimaryColor"] = palette.PlaceholderOnPrimaryColor;
    }

    public static bool ShouldUseDarkText(Microsoft.Maui.Graphics.Color color)
    {
        // Weighted brightness where green counts most: pure red gives 0.299 and gets white text,
        // while yellow (1,1,0) gives 0.886 and gets black.
        double luminance = 0.299 * color.Red + 0.587 * color.Green + 0.114 * color.Blue;
        return luminance > 0.5;
    }

    public static Microsoft.Maui.Graphics.Color? TryParseHex(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        // Accepts RRGGBB or AARRGGBB with an optional leading '#' and surrounding spaces; other
        // lengths and parse failures return null.
        string h = hex.Trim().TrimStart('#');
        try
        {
            // In the 8-digit form alpha comes first, so "80FF0000" is roughly half-transparent
            // red.
            return h.Length switch
            {
                6 => Microsoft.Maui.Graphics.Color.FromRgb(ParseHexByte(h, 0), ParseHexByte(h, 2), ParseHexByte(h, 4)),
                8 => Microsoft.Maui.Graphics.Color.FromRgba(ParseHexByte(h, 2), ParseHexByte(h, 4), ParseHexByte(h, 6), ParseHexByte(h, 0)),
                _ => null
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes #RRGGBB only, so alpha is dropped.
    /// </summary>
    public static string ToHex(Microsoft.Maui.Graphics.Color color)
    {
        int r = (int)Math.Round(color.Red * 255);
        int g = (int)Math.Round(color.Green * 255);
        int b = (int)Math.Round(color.Blue * 255);
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    static int ParseHexByte(string s, int offset) => Convert.ToInt32(s.Substring(offset, 2), 16);
    static double Clamp01(double value) => value < 0 ? 0 : (value > 1 ? 1 : value);

    /// <summary>
    /// RGB to HSL with all values in 0..1. Hue is measured in sixths from whichever channel is
    /// largest. Grays keep hue and saturation at 0, so (0.5,0.5,0.5) gives (0,0,0.5).
    /// </summary>
    static (double h, double s, double l) RgbToHsl(Microsoft.Maui.Graphics.Color color)
    {
        double r = color.Red;
        double g = color.Green;
        double b = color.Blue;

        double max = Math.Max(r, Math.Max(g, b));
        double min = Math.Min(r, Math.Min(g, b));
        double l = (max + min) / 2.0;
        double h = 0;
        double s = 0;

        if (Math.Abs(max - min) > double.Epsilon)
        {
            double d = max - min;
            s = l > 0.5 ? d / (2.0 - max - min) : d / (max + min);
            if (max == r)
            {
                // Adding 6 when g<b keeps the hue non-negative before it is divided by 6.
                h = (g - b) / d + (g < b ? 6 : 0);
            }
            else if (max == g)
            {
                h = (b - r) / d + 2;
            }
            else
            {
                h = (r - g) / d + 4;
            }
            h /= 6.0;
        }

        return (h, s, l);
    }

    /// <summary>
    /// Inverse of RgbToHsl. Zero saturation yields a gray equal to l; otherwise the channels sample
    /// the hue ramp a third of a turn apart.
    /// </summary>
    static Microsoft.Maui.Graphics.Color HslToRgb(double h, double s, double l)
    {
        double r, g, b;

        if (s <= double.Epsilon)
        {
            r = g = b = l;
        }
        else
        {
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            double p = 2 * l - q;
            r = HueToRgb(p, q, h + 1.0 / 3.0);
            g = HueToRgb(p, q, h);
            b = HueToRgb(p, q, h - 1.0 / 3.0);
        }

        return new Microsoft.Maui.Graphics.Color((float)r, (float)g, (float)b);
    }

    /// <summary>
    /// Wraps t into 0..1. The value rises from p to q over the first sixth, stays at q until one
    /// half, falls back to p by two thirds, and stays at p after that.
    /// </summary>
    static double HueToRgb(double p, double q, double t)
    {
        if (t < 0) t += 1;
        if (t > 1) t -= 1;
        if (t < 1.0 / 6.0) return p + (q - p) * 6 * t;
        if (t < 1.0 / 2.0) return q;
        if (t < 2.0 / 3.0) return p + (q - p) * (2.0 / 3.0 - t) * 6;
        return p;
    }
}
