// Stand-in for the CameraScanner.Maui library: the overlay drawn over the camera preview (corner
// brackets around the scan area, the rest shaded). Headless, nothing is drawn; the properties hold
// what the page sets.
namespace CameraScanner.Maui.Controls;

public class QRCodeOverlay : View
{
    public static readonly BindableProperty BracketColorProperty = BindableProperty.Create(
        nameof(BracketColor), typeof(Color), typeof(QRCodeOverlay), Colors.White);

    public static readonly BindableProperty ShadeColorProperty = BindableProperty.Create(
        nameof(ShadeColor), typeof(Color), typeof(QRCodeOverlay), Colors.Black);

    public static readonly BindableProperty ShadeOpacityProperty = BindableProperty.Create(
        nameof(ShadeOpacity), typeof(double), typeof(QRCodeOverlay), 0.5,
        coerceValue: (_, value) => Math.Clamp((double)value, 0d, 1d));

    /// <summary>Color of the corner brackets.</summary>
    public Color BracketColor
    {
        get => (Color)GetValue(BracketColorProperty);
        set => SetValue(BracketColorProperty, value);
    }

    /// <summary>Color of the shade outside the scan area.</summary>
    public Color ShadeColor
    {
        get => (Color)GetValue(ShadeColorProperty);
        set => SetValue(ShadeColorProperty, value);
    }

    /// <summary>Opacity of the shade, 0 to 1.</summary>
    public double ShadeOpacity
    {
        get => (double)GetValue(ShadeOpacityProperty);
        set => SetValue(ShadeOpacityProperty, value);
    }
}
