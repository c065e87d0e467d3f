/*
 * Backs a page that edits a profile's backup server settings: host, port, login timeout, request
 * timeout, TLS and an on/off flag. Shell navigation hands in a ConfigurationProfile, and its
 * values are copied into observable properties. Each property's Changed handler validates the
 * field and saves it through the base class. Validation runs through DataAnnotations attributes
 * that route into instance checks, and every check passes while the backup server is disabled. A
 * command can instead ask the main server for its backup settings through IServerGateway and copy
 * them, along with the main server's port, TLS flag and timeouts, into the same properties.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Zenmetix.Vision.Model.Localization;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Server;
using Zenmetix.Vision.Model.Services;

namespace Zenmetix.Vision.UI.ViewModels;

public partial class BackupConfigurationPageViewModel : ConfigurationViewModelBase, IQueryAttributable
{
    private readonly IServerGateway _serverGateway;
    private readonly ILogger<BackupConfigurationPageViewModel> _logger;

    /// <summary>
    /// Required only while the backup server is enabled; no range check applies to the host.
    /// </summary>
    [ObservableProperty]
    [CustomValidation(typeof(BackupConfigurationPageViewModel), nameof(ValidateRequired))]
    private string _backupServerHost = "";

    /// <summary>
    /// Range and presence are checked only while the backup server is enabled; the allowed range is
    /// 1 to 600.
    /// </summary>
    [ObservableProperty]
    [CustomValidation(typeof(BackupConfigurationPageViewModel), nameof(ValidateRange))]
    [CustomValidation(typeof(BackupConfigurationPageViewModel), nameof(ValidateRequired))]
    private int? _backupServerLoginTimeout;

    /// <summary>
    /// Must be 1 to 65535 while enabled; switching TLS overwrites it with 443 or 80.
    /// </summary>
    [ObservableProperty]
    [CustomValidation(typeof(BackupConfigurationPageViewModel), nameof(ValidateRange))]
    [CustomValidation(typeof(BackupConfigurationPageViewModel), nameof(ValidateRequired))]
    private int? _backupServerPort;

    [ObservableProperty]
    [CustomValidation(typeof(BackupConfigurationPageViewModel), nameof(ValidateRange))]
    [CustomValidation(typeof(BackupConfigurationPageViewModel), nameof(ValidateRequired))]
    private int? _backupServerTimeout;

    /// <summary>
    /// Gate for every validator below: while false, all fields pass whatever their value.
    /// </summary>
    [ObservableProperty]
    private bool _isBackupServerEnabled;

    /// <summary>
    /// True while GetBackupConfig is talking to the main server; reset in its finally block.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isTlsEnabledOnBackupServer;

    /// <summary>
    /// Joins every current error message for the field with ", " after passing it through the
    /// translation provider, so it is an empty string when the field has no errors.
    /// </summary>
    public string BackupServerHostError => string.Join(", ", GetErrors(nameof(BackupServerHost)).Select(e => _translationProvider.GetValue(e.ErrorMessage ?? "Unknown error")));

    public string BackupServerLoginTimeoutError => string.Join(", ", GetErrors(nameof(BackupServerLoginTimeout)).Select(e => _translationProvider.GetValue(e.ErrorMessage ?? "Unknown error")));

    public string BackupServerPortError => string.Join(", ", GetErrors(nameof(BackupServerPort)).Select(e => _translationProvider.GetValue(e.ErrorMessage ?? "Unknown error")));

    public string BackupServerTimeoutError => string.Join(", ", GetErrors(nameof(BackupServerTimeout)).Select(e => _translationProvider.GetValue(e.ErrorMessage ?? "Unknown error")));

    /// <summary>
    /// Gateway and logger are used only by GetBackupConfig; the translation provider goes to the
    /// base class.
    /// </summary>
    public BackupConfigurationPageViewModel(ITranslationProvider translationProvider, IServerGateway serverGateway, ILogger<BackupConfigurationPageViewModel> logger) : base(translationProvider)
    {
        _serverGateway = serverGateway;
        _logger = logger;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // The value passed to Shell navigation can be null, so it has to be checked
        _profile = query["profile"] as ConfigurationProfile ?? ConfigurationProfile.New(_translationProvider.GetValue("NewProfile"));

        // The enabled flag is assigned first, so the validators run for the fields below already
        // see the profile's own state. Each assignment fires its Changed handler, which saves the
        // same value back into _profile. The TLS flag comes before the port, whose stored value is
        // read first, because the TLS handler resets and saves the port to 443 or 80.
        var port = _profile.BackupServerPort;
        IsBackupServerEnabled = _profile.IsBackupServerEnabled;
        BackupServerLoginTimeout = _profile.BackupServerLoginTimeout;
        BackupServerTimeout = _profile.BackupServerTimeout;
        IsTlsEnabledOnBackupServer = _profile.IsTlsEnabledOnBackupServer;
        BackupServerPort = port;
        BackupServerHost = _profile.BackupServerHost;
    }

    /// <summary>
    /// DataAnnotations calls this with a context whose ObjectInstance is the view model and whose
    /// MemberName is the property, so the check can reach instance state such as
    /// IsBackupServerEnabled; any other object fails with "Unknown error".
    /// </summary>
    public static ValidationResult ValidateRange(string value, ValidationContext context)
    {
        if (context.ObjectInstance is BackupConfigurationPageViewModel instance)
        {
            var result = instance.ValidateRange(value, context.MemberName);

            return result.isOk
                ? ValidationResult.Success
                : new ValidationResult(result.errorMsg);
        }

        return new ValidationResult("Unknown error");
    }

    /// <summary>
    /// Same routing as ValidateRange, but into the presence check.
    /// </summary>
    public static ValidationResult ValidateRequired(string value, ValidationContext context)
    {
        if (context.ObjectInstance is BackupConfigurationPageViewModel instance)
        {
            var result = instance.ValidateRequired(value, context.MemberName);

            return result.isOk
                ? ValidationResult.Success
                : new ValidationResult(result.errorMsg);
        }

        return new ValidationResult("Unknown error");
    }

    /// <summary>
    /// Parses the value as an integer and checks it against the member's range, for example port
    /// "70000" fails and "443" passes, login timeout "0" fails. Members without a case, such as the
    /// host, pass.
    /// </summary>
    private (bool isOk, string errorMsg) ValidateRange(string value, string? memberName)
    {
        if (!IsBackupServerEnabled)
        {
            return (true, "");
        }

        switch (memberName)
        {
            case nameof(BackupServerPort):
                {
                    // A value that does not parse, an empty one included, gets the range message
                    // too, so an empty field while enabled can show both this and the required
                    // message.
                    if (int.TryParse(value, out int port))
                    {
                        if (port is (< 1 or > 65535))
                        {
                            return (false, _translationProvider.GetValue("ServerPortRange"));
                        }
                    }
                    else
                    {
                        return (false, _translationProvider.GetValue("ServerPortRange"));
                    }
                    break;
                }

            case nameof(BackupServerLoginTimeout):
                {
                    if (int.TryParse(value, out int loginTimeout))
                    {
                        if (loginTimeout is (< 1 or > 600))
                        {
                            return (false, _translationProvider.GetValue("ServerLoginTimeoutRange"));
                        }
                    }
                    else
                    {
                        return (false, _translationProvider.GetValue("ServerLoginTimeoutRange"));
                    }
                    break;
                }

            case nameof(BackupServerTimeout):
                {
                    if (int.TryParse(value, out int timeout))
                    {
                        if (timeout is (< 1 or > 600))
                        {
                            return (false, _translationProvider.GetValue("ServerTimeout"));
                        }
                    }
                    else
                    {
                        return (false, _translationProvider.GetValue("ServerTimeout"));
                    }
                    break;
                }
        }

        return (true, "");
    }

    /// <summary>
    /// Only checks that a value is present; whitespace counts as empty. A null member name passes,
    /// since no field can be picked.
    /// </summary>
    private (bool isOk, string errorMsg) ValidateRequired(string value, string? memberName)
    {
        if (!IsBackupServerEnabled || memberName is null)
        {
            return (true, "");
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            // Members not listed here pass even when empty.
            switch (memberName)
            {
                case nameof(BackupServerHost):
                    return (false, _translationProvider.GetValue("ServerRequired"));

                case nameof(BackupServerPort):
                    return (false, _translationProvider.GetValue("ServerPortRequired"));

                case nameof(BackupServerLoginTimeout):
                    return (false, _translationProvider.GetValue("ServerLoginTimeoutRequired"));

                case nameof(BackupServerTimeout):
                    return (false, _translationProvider.GetValue("ServerTimeoutRequired"));
            }
        }

        return (true, "");
    }

    /// <summary>
    /// Generates GetBackupConfigCommand for the page to bind.
    /// </summary>
    [RelayCommand]
    private async Task GetBackupConfig()
    {
        try
        {
            // A missing profile lands in the general catch below and shows the not-reachable
            // toast.
            if (_profile is null)
                throw new Exception("No profile");

            // Set after the profile check, but the finally block clears it on every exit, early
            // returns included.
            IsLoading = true;

            if (string.IsNullOrWhiteSpace(_profile.MainServerHost))
            {
                ToastService.Show(_translationProvider.GetValue("NoMainServerConfigured"));
                return;
            }

            string mainServerUrl = (_profile.IsTlsEnabledOnMainServer ? "https://" : "http://") + _profile.MainServerHost + ":" + _profile.MainServerPort;

            MainBackupConfig mainBackupConfig = await _serverGateway.GetMainBackupConfigAsync(mainServerUrl,
                                                                                              Convert.ToInt32(_profile.MainServerTimeout),
                                                                                              _profile.DeviceUsername,
                                                                                              _profile.DevicePassword);

            // The main server has no redundancy, so backup is switched off; the other fields keep
            // their current values.
            if (!mainBackupConfig.RedundancyEnabled)
            {
                IsBackupServerEnabled = false;
                ToastService.Show(_translationProvider.GetValue("NoMainBackup"));

                return;
            }

            BackupServerHost = mainBackupConfig.BackupServerIp;
            // Setting TLS rewrites the port to 443 or 80 through its Changed handler, so the main
            // server's port is assigned after it.
            IsTlsEnabledOnBackupServer = _profile.IsTlsEnabledOnMainServer;
            BackupServerPort = _profile.MainServerPort;
            BackupServerLoginTimeout = _profile.MainServerLoginTimeout;
            BackupServerTimeout = _profile.MainServerTimeout;
            // Enabled last: its handler reruns Validate, so every copied field is rechecked with
            // the backup on, even if its own Changed check ran while the flag was still off.
            IsBackupServerEnabled = true;

            return;
        }
        catch (ServerException e)
        {
            // Bad credentials get their own toast; every other server failure is reported as
            // unreachable.
            if (e.Reason == ServerExceptionReason.CredentialsInvalid)
            {
                ToastService.Show(_translationProvider.GetValue("InvalidCredentials"));
            }
            else
            {
                ToastService.Show(_translationProvider.GetValue("ServerNotReachable"));
            }
            _logger.LogWarning("Could not read the backup server configuration: {Reason}", e.Reason);
            return;
        }
        catch (Exception e)
        {
            // Catches the missing-profile case and any non-server failure, such as an error from
            // the conversion or the gateway call.
            ToastService.Show(_translationProvider.GetValue("ServerNotReachable"));
            _logger.LogWarning(e, "Could not read the backup server configuration");
            return;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Validates every property at once, which the per-field handlers do not do; returns false if
    /// any property has errors, with an optional toast.
    /// </summary>
    protected override async Task<bool> Validate(bool showToast)
    {
        ValidateAllProperties();

        // Raise PropertyChanged for derived properties since ValidateAllProperties does not trigger them
        OnPropertyChanged(nameof(BackupServerHostError));
        OnPropertyChanged(nameof(BackupServerPortError));
        OnPropertyChanged(nameof(BackupServerLoginTimeoutError));
        OnPropertyChanged(nameof(BackupServerTimeoutError));

        // HasErrors covers all properties, not just the ones whose error text was refreshed above.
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
    /// Each handler passes the property name, the matching error property name and the new value to
    /// the base class helper.
    /// </summary>
    partial void OnBackupServerHostChanged(string value)
    {
        ValidateAndSave(nameof(BackupServerHost), nameof(BackupServerHostError), nameof(BackupServerHost), value);
    }

    partial void OnBackupServerLoginTimeoutChanged(int? value)
    {
        ValidateAndSave(nameof(BackupServerLoginTimeout), nameof(BackupServerLoginTimeoutError), nameof(BackupServerLoginTimeout), value);
    }

    partial void OnBackupServerPortChanged(int? value)
    {
        ValidateAndSave(nameof(BackupServerPort), nameof(BackupServerPortError), nameof(BackupServerPort), value);
    }

    partial void OnBackupServerTimeoutChanged(int? value)
    {
        ValidateAndSave(nameof(BackupServerTimeout), nameof(BackupServerTimeoutError), nameof(BackupServerTimeout), value);
    }

    /// <summary>
    /// No error property exists for the flag, hence null for the error name.
    /// </summary>
    partial void OnIsBackupServerEnabledChanged(bool value)
    {
        ValidateAndSave(nameof(IsBackupServerEnabled), null, nameof(IsBackupServerEnabled), value);

        // Toggling the flag changes whether every other field passes, so all fields are
        // revalidated without a toast.
        _ = Validate(false);
    }

    partial void OnIsTlsEnabledOnBackupServerChanged(bool value)
    {
        // Flags carry no error text, so null is passed for the error property.
        ValidateAndSave(nameof(IsTlsEnabledOnBackupServer), null, nameof(IsTlsEnabledOnBackupServer), value);
        // Any custom port is replaced by 443 for TLS or 80 without it; the port handler runs only
        // if this differs from the current port, since the generated setter ignores equal values.
        BackupServerPort = value ? 443 : 80;
    }
}
