namespace Zenmetix.Vision.UI.Helpers;

/// <summary>
/// An image drawn in a tint colour.
/// </summary>
public class HandledImageView : Image
{
    public static readonly BindableProperty ColorProperty =
        BindableProperty.Create(nameof(Color), typeof(Color), typeof(HandledImageView));

    public Color? Color
    {
        get => (Color?)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }
}
