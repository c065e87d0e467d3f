namespace Zenmetix.Vision.Model.AppSettings;

/// <summary>
/// Represents the application's endpoint configuration.
/// </summary>
/// <remarks>This class is typically used to configure and access application endpoint settings. The Endpoint
/// property specifies the main URL or network address that the application will communicate with.</remarks>
public class AppSettings
{
    /// <summary>
    /// Gets or sets the endpoint URL used to connect to the external service.
    /// </summary>
    public string Endpoint { get; set; } = string.Empty;
    /// <summary>
    /// Gets or sets the collection of query parameters to include with each request to the external service.
    /// </summary>
    public Dictionary<string, string> QueryParams { get; set; } = new();
    /// <summary>
    /// Gets or sets a dictionary of environment variables and their corresponding values.
    /// </summary>
    public Dictionary<string, string> Environments { get; set; } = new();
}
