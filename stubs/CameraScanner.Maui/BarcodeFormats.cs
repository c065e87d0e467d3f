// Stand-in for the CameraScanner.Maui library: the kinds of code the camera view looks for.
namespace CameraScanner.Maui;

[Flags]
public enum BarcodeFormats
{
    None = 0,

    /// <summary>QR codes. The stand-in's input lines count as QR codes.</summary>
    QRCode = 1,
}
