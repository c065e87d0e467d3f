namespace Zenmetix.Vision.Model.Constants;

/// <summary>
/// This class contains the main navigation constants.
/// </summary>
public static class NavigationConstants
{
    /// <summary>
    /// Page names and navigation of the embedded web view.
    /// </summary>
    public static string Home = "MainPage/NavigationPage";
    /// <summary>
    /// Public static fields, not constants, so any code can reassign these navigation names at
    /// runtime.
    /// </summary>
    public static string ConfigurationPage = "ConfigurationPage";
    public static string ProfileConfigurationPage = "ProfileConfigurationPage";
    public static string ProfileManagementPage = "ProfileManagementPage";
    public static string PasswordPopup = "PasswordPopupPage";
    public static string ShareConfigPopup = "ShareConfigPopupPage";
}
