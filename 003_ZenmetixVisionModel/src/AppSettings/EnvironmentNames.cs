namespace Zenmetix.Vision.Model.AppSettings;

/// <summary>
/// The source of truth for the environment to access the endpoint /version related to the config file AppSettings.json 
/// </summary>
public static class EnvironmentNames
{
    /// <summary>
    /// The Environment dev from AppSettings.json to access the endpoint version.
    /// </summary>
    public const string Dev = "dev";
    /// <summary>
    /// The Environment testing from AppSettings.json to access the endpoint version.
    /// </summary>
    public const string Testing = "testing";
    /// <summary>
    /// The Environment prod from AppSettings.json to access the endpoint version.
    /// </summary>
    public const string Prod = "prod";
}
