namespace Zenmetix.Vision.Model.AppSettings;


/// <summary>
/// The source of truth for the query parameters to access the endpoint /version 
/// Example: /version?accessKey=123456&amp;env=dev
/// </summary>
public static class QueryParamKeys
{
    /// <summary>
    /// The accessKey parameter to be included in the query string when accessing the endpoint /version.
    /// </summary>
    public const string AccessKey = "accessKey";
    /// <summary>
    /// The env parameter to be included in the query string when accessing the endpoint /version. 
    /// And used for set the key in AppSettings.json file.
    /// </summary>
    public const string Environment = "env";
}
