// Stand-in for the CameraScanner.Maui library: one detected code.
namespace CameraScanner.Maui;

public class BarcodeResult
{
    public BarcodeResult(string? displayValue)
    {
        DisplayValue = displayValue;
    }

    /// <summary>The code's text, as read.</summary>
    public string? DisplayValue { get; init; }

    public override string ToString() => DisplayValue ?? string.Empty;
}
