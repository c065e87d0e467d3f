/*
 * Plain settings object whose defaults keep the version text, colours and collections non-null and
 * leave unknown-certificate acceptance on.
 */
using Newtonsoft.Json;

namespace Zenmetix.Vision.Model.Models;

public class ApplicationSettings
{
    public bool IsProtectionEnabled { get; set; }

    public string? Password { get; set; }

    public bool IsDemoModeEnabled { get; set; }

    /// The id value of configuration to use
    public int SelectedConfigurationProfileId { get; set; }

    public int AutoStartConfigurationProfileId { get; set; }

    /// <summary>
    /// Json.NET reads and writes this property under the key EnablePinchZoom, so serialized
    /// settings keep that name even though the C# property is EnableZoom.
    /// </summary>
    [JsonProperty("EnablePinchZoom")]
    public bool EnableZoom { get; set; }
    
    public bool ByodMode { get; set; }

    public bool AcceptUnknownCertificates { get; set; } = true;
    public string AppVersion { get; set; } = "<unknown>";
    public string PrimaryColor { get; set; } = "#3B9E99";
    public string FontColorHex { get; set; } = "#FFFFFF";

    public AppTheme  Theme { get; set; }
    public bool ClearWebCache { get; set; }
    
    public bool FirstRun { get; set; }
    public bool UseDarkFontColor { get; set; }
    
    public Dictionary<int, bool> DesktopAutoFullScreen { get; set; } = new();
    
    public List<string> RejectedCertificates { get; set; } = [];
}
