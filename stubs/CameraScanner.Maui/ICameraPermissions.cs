// Stand-in for the CameraScanner.Maui library: the camera-permission service the view models inject.
namespace CameraScanner.Maui;

public interface ICameraPermissions
{
    /// <summary>Whether the app may use the camera now.</summary>
    Task<bool> CheckPermissionAsync();

    /// <summary>Whether the app may use the camera, asking the user first if that is still open.</summary>
    Task<bool> CheckAndRequestPermissionAsync();
}

/// <summary>
/// The desktop stand-in has no camera permission to ask for (its "camera" is a text file, see
/// <see cref="CameraView"/>), so both checks grant.
/// </summary>
internal sealed class GrantedCameraPermissions : ICameraPermissions
{
    public Task<bool> CheckPermissionAsync() => Task.FromResult(true);

    public Task<bool> CheckAndRequestPermissionAsync() => Task.FromResult(true);
}
