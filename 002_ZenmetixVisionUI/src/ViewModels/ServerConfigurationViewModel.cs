using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Zenmetix.Vision.Model.Localization;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Security;
using Zenmetix.Vision.Model.Server;
using Zenmetix.Vision.Model.Services;
using System.ComponentModel.DataAnnotations;

namespace Zenmetix.Vision.UI.ViewModels;

/// <summary>
/// Provides data and logic for managing server configuration settings, including validation and connectivity checks.
/// </summary>
/// <remarks>ServerConfigurationViewModel extends ConfigurationViewModelBase to support configuration of main and
/// backup servers, including options for TLS, ports, and timeouts. It exposes error messages for each configurable
/// property and provides an asynchronous command to test server connectivity. This class is typically used in UI layers
/// to support data binding and validation when users edit server settings.</remarks>
/// <remarks>Initializes a new instance of the ServerConfigurationViewModel class with the specified dependencies for
/// translation, server communication, and logging.</remarks>
/// <param name="translationProvider">The translation provider used to retrieve localized strings for the view model.</param>
/// <param name="serverGateway">The server gateway used to configure and manage server communication for the view model.</param>
/// <param name="logger">The logger used to record diagnostic information and errors for the view model.</param>
public partial class ServerConfigurationViewModel(ITranslationProvider translationProvider, IServerGateway serverGateway, ICertificateTrustService certificateTrustService, ILogger<ServerConfigurationViewModel> logger) :
    ConfigurationViewModelBase(translationProvider), IQueryAttributable
{
    /// <summary>
    /// Indicates whether an operation is in progress.
    /// </summary>
    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    /// <summary>
    /// Indicates whether TLS (Transport Layer Security) is enabled for communication with the main server.
    /// </summary>
    [ObservableProperty]
    public partial bool IsTlsEnabledOnMainServer { get; set; } = false;

    /// <summary>
    /// Gets or sets the DNS name or network address of the primary server. This property is required for configuration.
    /// </summary>
    [Required(ErrorMessage = "ServerRequired")]
    [ObservableProperty]
    public partial string? MainServerHost { get; set; } = null!;

    /// <summary>
    /// Gets or sets the maximum time, in seconds, to wait for a response from the primary server when attempting to log
    /// in.
    /// </summary>
    /// <remarks>The value must be between 1 and 600 seconds.</remarks>
    [Required(ErrorMessage = "ServerLoginTimeoutRequired")]
    [Range(1, 600, ErrorMessage = "ServerLoginTimeoutRange")]
    [ObservableProperty]
    public partial int? MainServerLoginTimeout { get; set; }

    /// <summary>
    /// Gets or sets the network port number used to connect to the main server.
    /// </summary>
    /// <remarks>The value must be between 1 and 65535, inclusive. Port numbers outside this range are not
    /// valid. This property is required; setting it to null will result in a validation error.</remarks>
    [Required(ErrorMessage = "ServerPortRequired")]
    [Range(1, 65535, ErrorMessage = "ServerPortRange")]
    [ObservableProperty]
    public partial int? MainServerPort { get; set; }

    /// <summary>
    /// Gets or sets the timeout, in seconds, for requests to the primary server.
    /// </summary>
    /// <remarks>The value must be between 1 and 600 seconds.</remarks>
    [Required(ErrorMessage = "ServerTimeoutRequired")]
    [Range(1, 600, ErrorMessage = "ServerTimeout")]
    [ObservableProperty]
    public partial int? MainServerTimeout { get; set; }

    /// <summary>
    /// Gets or sets the name of the user profile. This property is required and must be provided when creating or
    /// updating a profile.
    /// </summary>
    [Required(ErrorMessage = "ProfileRequired")]
    [ObservableProperty]
    public partial string? ProfileName { get; set; } = null!;

    /// <summary>
    /// Gets the first available error message for the MainServerHost property, or null if no error is present.
    /// </summary>
    public string? MainServerHostError => string.Join(", ", GetErrors(nameof(MainServerHost)).Select(e => _translationProvider.GetValue(e.ErrorMessage ?? "Unknown error")));

    /// <summary>
    /// Gets the error message associated with the maximum main server login timeout property, if one exists.
    /// </summary>
    public string? MainServerLoginTimeoutError => string.Join(", ", GetErrors(nameof(MainServerLoginTimeout)).Select(e => _translationProvider.GetValue(e.ErrorMessage ?? "Unknown error")));

    /// <summary>
    /// Gets the error message associated with the main server port setting, if any error is present.
    /// </summary>
    public string? MainServerPortError => string.Join(", ", GetErrors(nameof(MainServerPort)).Select(e => _translationProvider.GetValue(e.ErrorMessage ?? "Unknown error")));

    /// <summary>
    /// Gets the error message associated with the server timeout setting, if one exists.
    /// </summary>
    public string? MainServerTimeoutError => string.Join(", ", GetErrors(nameof(MainServerTimeout)).Select(e => _translationProvider.GetValue(e.ErrorMessage ?? "Unknown error")));

    /// <summary>
    /// Gets the error message associated with the profile name, if one exists.
    /// </summary>
    public string? ProfileNameError => string.Join(", ", GetErrors(nameof(ProfileName)).Select(e => _translationProvider.GetValue(e.ErrorMessage ?? "Unknown error")));

    /// <summary>
    /// Sets the profile source configuration based on the query attributes received during navigation.
    /// </summary>
    /// <remarks>If no profile is specified in the query attributes, a new default profile is created. This
    /// method is typically called by the navigation framework when processing query parameters.</remarks>
    /// <param name="query">A dictionary containing query attributes to apply. Must include a "profile" entry with a ConfigurationProfile
    /// object as its value.</param>
    public void ApplyQueryAttributes(IDictionary<string, object?> query)
    {
        // Any value that is not a ConfigurationProfile, including null, leads to a new default
        // profile.
        if (query["profile"] is ConfigurationProfile profile)
        {
            // Edits apply to the clone rather than to the instance passed in by navigation.
            _profile = (ConfigurationProfile)profile.Clone();
        }
        else
        {
            // create a new profile with default options
            _profile = ConfigurationProfile.New(_translationProvider.GetValue("NewProfile"));
        }

        // push the profile properties to page
        ProfileName = _profile.Name;
        MainServerLoginTimeout = _profile.MainServerLoginTimeout;
        MainServerTimeout = _profile.MainServerTimeout;
        // The TLS flag is assigned before the port on purpose: its change handler resets the port
        // to 443 or 80 and saves that into the profile, so the stored port is read first and
        // assigned afterwards, which keeps it instead of that default.
        var port = _profile.MainServerPort;
        IsTlsEnabledOnMainServer = _profile.IsTlsEnabledOnMainServer;
        MainServerPort = port;
        MainServerHost = _profile.MainServerHost;
    }

    /// <summary>
    /// Executes an asynchronous check to verify connectivity with the main server using the current configuration
    /// settings.
    /// </summary>
    /// <remarks>Displays a toast notification indicating whether the server is reachable or not. Updates the
    /// loading state during execution. If an error occurs while attempting to connect, the server is reported as
    /// unreachable and diagnostic information is logged.</remarks>
    /// <returns>A task that represents the asynchronous operation of checking the server configuration.</returns>
    [RelayCommand]
    private async Task CheckServerConfiguration()
    {
        // The whole check sits in one try block so that setup and address errors are reported in
        // the same way as network errors.
        try
        {
            IsLoading = true;
            // A missing timeout falls back to 10 seconds, so the check can still run before the
            // timeout field has a valid value.
            var client = serverGateway.SetupClient(MainServerTimeout ?? 10, "application/json", false);
            var url = $"{(IsTlsEnabledOnMainServer ? "https://" : "http://")}{MainServerHost}:{MainServerPort}";
            if (!string.IsNullOrEmpty(MainServerHost))
            {
                if (MainServerHost.StartsWith("https://") || MainServerHost.StartsWith("http://"))
                {
                    url = $"{MainServerHost}:{MainServerPort}";
                }
            }
            // create the disposable cert prompt and start the state request
            using (certificateTrustService.EnableInteractivePrompt(MainServerHost ?? string.Empty))
            using (var response = await client.GetAsync(url + "/visuapi/state/isStarted"))
            {
                // A reply with a non-success status still means the server answered, so it gets a
                // different message from the exception path below.
                if (!response.IsSuccessStatusCode)
                {
                    ToastService.Show(_translationProvider.GetValue("ServerNotActive"));
                }
                else
                {
                    ToastService.Show(_translationProvider.GetValue("ServerReachable"));
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout, a refused connection or a malformed address, is
            // reported as unreachable and logged as a warning rather than being rethrown from the
            // command.
            ToastService.Show(_translationProvider.GetValue("ServerNotReachable"));
            logger.LogWarning(ex, "The main server connection check failed");
        }
        finally
        {
            // Runs on both the success path and the exception path, so the loading state is always
            // cleared.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Validates the current configuration and raises property changed notifications for error-related properties.
    /// </summary>
    /// <remarks>This method checks all properties for validation errors and notifies listeners of changes in
    /// error properties, such as MainServerHostError and ProfileNameError. If any validation errors are present, an
    /// error message can be shown to the user depending on the showToast parameter.</remarks>
    /// <param name="showToast">true to display an error message to the user if validation fails; otherwise, false.</param>
    /// <returns>A task that represents the asynchronous validation operation. The task result is true if all properties are
    /// valid; otherwise, false.</returns>
    protected override async Task<bool> Validate(bool showToast)
    {
        // Validation runs before the notifications because each error text is computed from the
        // current validation errors when it is read.
        ValidateAllProperties();
        // The error properties have no backing field, so bindings refresh only when these
        // notifications are raised.
        OnPropertyChanged(nameof(MainServerHostError));
        OnPropertyChanged(nameof(MainServerPortError));
        OnPropertyChanged(nameof(MainServerLoginTimeoutError));
        OnPropertyChanged(nameof(MainServerTimeoutError));
        OnPropertyChanged(nameof(ProfileNameError));

        // The method reports false whenever any property has errors. The toast is optional, but
        // the result is the same either way.
        if (HasErrors)
        {
            if (showToast)
            {
                ToastService.Show(_translationProvider.GetValue("WrongInput"));
            }

            return false;
        }
        return true;
    }

    /// <summary>
    /// Raises the OnIsTlsEnabledOnMainServerChanged.
    /// </summary>
    /// <param name="value">The value of IsTlsEnabledOnMainServerChanged.</param>
    partial void OnIsTlsEnabledOnMainServerChanged(bool value)
    {
        // Passes null as the error property because the TLS flag has no error text to refresh,
        // unlike the other handlers.
        ValidateAndSave(nameof(IsTlsEnabledOnMainServer), null, "IsTlsEnabledOnMainServer", value);
        // Switching TLS always overwrites the port, so a custom port is lost when the flag is
        // toggled. For example, 8443 becomes 80 when TLS is turned off. The port's own change
        // handler then validates and saves the new value.
        MainServerPort = value ? 443 : 80;
    }

    /// <summary>
    /// Raises the OnMainServerHostChanged.
    /// </summary>
    /// <param name="value">The value of MainServerHostChanged.</param>
    partial void OnMainServerHostChanged(string? value)
    {
        // Each change is validated and saved at once, and the matching error text is named so its
        // binding can refresh.
        ValidateAndSave(nameof(MainServerHost), nameof(MainServerHostError), nameof(MainServerHost), value);
    }

    /// <summary>
    /// Raises the OnMainServerLoginTimeoutChanged.
    /// </summary>
    /// <param name="value">The value of MainServerLoginTimeoutChanged.</param>
    partial void OnMainServerLoginTimeoutChanged(int? value)
    {
        // The range check allows 1 to 600 seconds, and null fails the required rule.
        ValidateAndSave(nameof(MainServerLoginTimeout), nameof(MainServerLoginTimeoutError), nameof(MainServerLoginTimeout), value);
    }

    /// <summary>
    /// Raises the OnMainServerPortChanged.
    /// </summary>
    /// <param name="value">The value of MainServerPortChanged.</param>
    partial void OnMainServerPortChanged(int? value)
    {
        // The range check allows 1 to 65535, and null fails the required rule.
        ValidateAndSave(nameof(MainServerPort), nameof(MainServerPortError), nameof(MainServerPort), value);
    }

    /// <summary>
    /// Raises the OnMainServerTimeoutChanged.
    /// </summary>
    /// <param name="value">The value of MainServerTimeoutChanged.</param>
    partial void OnMainServerTimeoutChanged(int? value)
    {
        // The range check allows 1 to 600 seconds, and null fails the required rule.
        ValidateAndSave(nameof(MainServerTimeout), nameof(MainServerTimeoutError), nameof(MainServerTimeout), value);
    }

    /// <summary>
    /// Raises the OnProfileNameChanged.
    /// </summary>
    /// <param name="value">The value of ProfileNameChanged.</param>
    partial void OnProfileNameChanged(string? value)
    {
        // The profile property is saved under "Name" rather than under the view model's own
        // property name.
        ValidateAndSave(nameof(ProfileName), nameof(ProfileNameError), "Name", value);
    }
}
