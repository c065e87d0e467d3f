/*
 * Edits the device name, username and password of a configuration profile received as the
 * "profile" navigation query value. Each property change goes through its partial change hook to
 * the base class's ValidateAndSave. DiscoverDevices asks the main server for device names, using
 * the credentials already in the profile rather than the bound fields, and writes the chosen name
 * back to DeviceName. ApplyQueryAttributes has to run first: until it does, the profile is null
 * and discovery ends with a "ServerNotReachable" toast.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Zenmetix.Vision.Model.Localization;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Security;
using Zenmetix.Vision.Model.Server;
using Zenmetix.Vision.Model.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

namespace Zenmetix.Vision.UI.ViewModels;

public partial class DeviceConfigurationPageViewModel : ConfigurationViewModelBase, IQueryAttributable
{
private readonly IServerGateway serverGateway;
private readonly ICertificateTrustService certificateTrustService;
private readonly ILogger<DeviceConfigurationPageViewModel> logger;

/// <summary>
/// The ErrorMessage values are translation keys, turned into text by the *Error properties below.
/// </summary>
[ObservableProperty, Required(ErrorMessage = "DeviceNameRequired")]
private string deviceName;

[ObservableProperty]
private bool isLoading;

[ObservableProperty, Required(ErrorMessage = "PasswordRequired")]
private string devicePassword;

[ObservableProperty, Required(ErrorMessage = "UsernameRequired")]
private string deviceUsername;

public DeviceConfigurationPageViewModel(
ITranslationProvider translationProvider,
IServerGateway serverGateway,
ICertificateTrustService certificateTrustService,
ILogger<DeviceConfigurationPageViewModel> logger) : base(translationProvider)
{
this.serverGateway = serverGateway;
this.certificateTrustService = certificateTrustService;
this.logger = logger;
// These assign the fields directly, so the change hooks and validation do not run during
// construction.
this.deviceName = "";
this.devicePassword = "";
this.deviceUsername = "";
}

/// <summary>
/// Translates and joins every current error for the property, or returns an empty string when there
/// are none. A missing message falls back to the key "Unknown error".
/// </summary>
public string DeviceNameError => string.Join(", ", GetErrors(nameof(DeviceName)).Select(e => _translationProvider.GetValue(e.ErrorMessage ?? "Unknown error")));
public string DevicePasswordError => string.Join(", ", GetErrors(nameof(DevicePassword)).Select(e => _translationProvider.GetValue(e.ErrorMessage ?? "Unknown error")));
public string DeviceUsernameError => string.Join(", ", GetErrors(nameof(DeviceUsername)).Select(e => _translationProvider.GetValue(e.ErrorMessage ?? "Unknown error")));

[RelayCommand]
public async Task DiscoverDevices()
{
try
{
if (_profile == null)
{
// This is caught by the general catch below, so the user sees "ServerNotReachable".
throw new Exception("No profile");
}
if (string.IsNullOrWhiteSpace(_profile.MainServerHost))
{
ToastService.Show(_translationProvider.GetValue("NoMainServerConfigured"));
return;
}
if (string.IsNullOrWhiteSpace(_profile.DeviceUsername))
{
ToastService.Show(_translationProvider.GetValue("UsernameRequired"));
return;
}
if (string.IsNullOrWhiteSpace(_profile.DevicePassword))
{
ToastService.Show(_translationProvider.GetValue("PasswordRequired"));
return;
}
IsLoading = true;
ServerParameters serverParameters = _profile.GetServerParameters(ServerType.MainServer);
// Because of `using var`, the interactive trust prompt stays enabled for the whole device request
// and is disposed on return or exception.
using var trustScope = certificateTrustService.EnableInteractivePrompt(_profile.MainServerHost);
var devices = (await serverGateway.GetDevicesAsync(serverParameters.Endpoint, serverParameters.Timeout, _profile.DeviceUsername, _profile.DevicePassword)).ToArray();
// Cleared before the action sheet opens, and cleared again in finally for the error paths.
IsLoading = false;
string action = await Shell.Current.CurrentPage.DisplayActionSheetAsync(
_translationProvider.GetValue("Devices") + ":",
_translationProvider.GetValue("Cancel"),
null,
devices);
if (action == null)
{
return;
}
// Any returned text that is not one of the device names counts as no selection.
if (devices.Contains(action))
{
// Assigning through the property runs OnDeviceNameChanged, which validates and saves the new name.
DeviceName = action;
}
else
{
ToastService.Show(_translationProvider.GetValue("NoDeviceSelected"));
}

}
catch (ServerException ex)
{
// Only invalid credentials get their own message; every other reason is reported as unreachable.
if (ex.Reason == ServerExceptionReason.CredentialsInvalid)
{
ToastService.Show(_translationProvider.GetValue("InvalidCredentials"));
}
else
{
ToastService.Show(_translationProvider.GetValue("ServerNotReachable"));
}
logger.LogWarning("Could not load the available devices: {Reason}", ex.Reason);
}
catch (Exception ex)
{
ToastService.Show(_translationProvider.GetValue("ServerNotReachable"));
logger.LogWarning(ex, "Could not load the available devices");
}
finally
{
IsLoading = false;
}
}

protected override async Task<bool> Validate(bool showToast)
{
// The error strings are computed and raise no notifications themselves, so they are refreshed by
// hand here.
ValidateAllProperties();
OnPropertyChanged(nameof(DeviceNameError));
OnPropertyChanged(nameof(DevicePasswordError));
OnPropertyChanged(nameof(DeviceUsernameError));
if (HasErrors)
{
// Passing false lets a caller validate without showing a toast.
if (showToast)
ToastService.Show(_translationProvider.GetValue("WrongInput"));
return false;
}
else
{
return true;
}
}

public void ApplyQueryAttributes(IDictionary<string, object> query)
{
// The indexer throws if the key is absent. A present but non-profile value starts a new profile
// instead. A clone is edited rather than the passed instance.
if (query["profile"] is ConfigurationProfile profile)
{
_profile = (ConfigurationProfile)profile.Clone();
}
else
{
_profile = ConfigurationProfile.New(_translationProvider.GetValue("NewProfile"));
}
// These go through the properties, so each change hook validates and saves the loaded value.
DeviceName = _profile.DeviceName;
DevicePassword = _profile.DevicePassword;
DeviceUsername = _profile.DeviceUsername;
}

partial void OnDeviceNameChanged(string value)
{
ValidateAndSave(nameof(DeviceName), nameof(DeviceNameError), nameof(ConfigurationProfile.DeviceName), value);
}

partial void OnDevicePasswordChanged(string value)
{
ValidateAndSave(nameof(DevicePassword), nameof(DevicePasswordError), nameof(ConfigurationProfile.DevicePassword), value);
}

partial void OnDeviceUsernameChanged(string value)
{
ValidateAndSave(nameof(DeviceUsername), nameof(DeviceUsernameError), nameof(ConfigurationProfile.DeviceUsername), value);
}
}
