/*
 * Guards four actions behind an optional password popup: opening settings, switching profile
 * delete mode, creating a profile and scanning a QR code. When protection is enabled, a command
 * sets its own pending-action flag, pushes a PasswordPopupPage and then subscribes to Popped. The
 * Popped handler runs the pending action unless the popup was canceled, then clears every flag and
 * unsubscribes. Camera access is checked through InitializeAsync, which sets AuthorizationStatus,
 * and the scanner page opens only when that status is true.
 */
using CameraScanner.Maui;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Mopups.Events;
using Mopups.Interfaces;
using Mopups.Pages;
using Zenmetix.Vision.Model.Services;
using Zenmetix.Vision.Model.Settings;
using Zenmetix.Vision.UI.ViewModels;
using Zenmetix.Vision.UI.Views;

namespace Zenmetix.Vision.ViewModels;

public partial class MainViewModel : ViewModelBase, IQueryAttributable
{
    private readonly ICameraPermissions _cameraPermissions;
    private readonly IDialogService _dialogService;

    private readonly ILogger _logger;
    private readonly IPopupNavigation _popupNavigation;
    private readonly ProfileManagementViewModel _profileManagementViewModel;
    private readonly ISettingsStore _settingsStore;
    private bool _authorizationStatus;
    /// <summary>
    /// These four flags record which protected action is waiting for the password popup; a command
    /// sets one, and PopupNavigationOnPopped reads them and then clears them all.
    /// </summary>
    private bool _createProfile;
    private bool _edit;
    /// <summary>
    /// Set after the first permission check on Appearing, so later appearances skip the check once
    /// permission has been granted.
    /// </summary>
    private bool _isInitialized;
    private bool _openSettings;
    private bool _scanQrCode;

    /// <summary>
    /// Holds the result of the last camera permission check; it is false when no ICameraPermissions
    /// was injected and keeps its previous value if the check throws.
    /// </summary>
    public bool AuthorizationStatus
    {
        get => _authorizationStatus;
        private set => SetProperty(ref _authorizationStatus, value);
    }

    public MainViewModel(ILogger<MainViewModel> logger, ISettingsStore settingsStore, IDialogService dialogService, ProfileManagementViewModel profileManagementViewModel, IPopupNavigation popupNavigation, ICameraPermissions? cameraPermissions = null)
    {
        _logger = logger;
        _settingsStore = settingsStore;
        _dialogService = dialogService;
        // A null value is accepted here because CheckAndRequestCameraPermissionsAsync tests for it
        // and treats it as no camera permission.
        _cameraPermissions = cameraPermissions!; // allow design-time/mocked DI
        _profileManagementViewModel = profileManagementViewModel;
        _popupNavigation = popupNavigation;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
    }

    [RelayCommand]
    private async Task OpenSettingsView()
    {
        try
        {
            // With protection off, navigation happens at once; with it on, it is deferred until
            // the password popup closes.
            if (PasswordActive())
            {
                _openSettings = true;
                await _popupNavigation.PushAsync(new PasswordPopupPage(), true);
                _popupNavigation.Popped += PopupNavigationOnPopped;
            }
            else
            {
                await Shell.Current.GoToAsync(nameof(SettingsPage));
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unable to open the settings view");
        }
    }

    [RelayCommand]
    private async Task EditProfile()
    {
        try
        {
            // The password is asked only when turning delete mode on; when DeleteActive is already
            // true, the else branch turns it off without a popup.
            if (PasswordActive() && !_profileManagementViewModel.DeleteActive)
            {
                _edit = true;
                await _popupNavigation.PushAsync(new PasswordPopupPage(), true);
                _popupNavigation.Popped += PopupNavigationOnPopped;
            }
            else
            {
                _profileManagementViewModel.DeleteActive = !_profileManagementViewModel.DeleteActive;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unable to switch the profile edit mode");
        }
    }

    /// <summary>
    /// Runs for every popup that leaves the popup stack, so it must filter for the password popup
    /// before acting on the pending flags.
    /// </summary>
    private async void PopupNavigationOnPopped(object? sender, PopupNavigationEventArgs e)
    {
        // Other popups closing meanwhile (a toast leaving the popup stack) leave the guarded
        // action waiting for the password popup.
        if (e.Page is not PasswordPopupPage)
        {
            return;
        }

        try
        {
            // A canceled popup returns without running any action, but the finally block still
            // clears the flags and removes the handler.
            if (e.Page is PasswordPopupPage passwordPopup)
                if (!passwordPopup.Canceled)
                {
                    // The flags are tested in this order, so the first one that is true decides
                    // the action: edit, then scan, then settings, then profile creation.
                    if (_edit)
                    {
                        _profileManagementViewModel.DeleteActive = !_profileManagementViewModel.DeleteActive;
                    }
                    else
                    {
                        if (_scanQrCode)
                        {
                            // As on the unprotected path, the scanner opens only when the
                            // permission request left AuthorizationStatus set.
                            await InitializeAsync();

                            var queryParams = new ShellNavigationQueryParameters()
                            {
                                {"ByodMode", false}
                            };

                            if (AuthorizationStatus)
                            {
                                await Shell.Current.GoToAsync(nameof(BarcodeReaderPage), queryParams);
                            }
                            else
                            {
                                await _dialogService.DisplayAlertAsync("Error", "No camera permissions", "OK");
                            }
                        }
                        else if (_openSettings)
                        {
                            _openSettings = false;
                            await Shell.Current.GoToAsync(nameof(SettingsPage));
                        }

                        else if (_createProfile)
                        {
                            await Shell.Current.GoToAsync(nameof(CreateProfilePage));
                        }
                    }
                }
                else return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unable to continue after the password popup was closed");
        }
        finally
        {
            // Every flag is reset and the handler removed after each password popup, so the next
            // protected action starts clean and the handler never stays subscribed twice.
            _edit = false;
            _scanQrCode = false;
            _createProfile = false;
            _openSettings = false;
            _popupNavigation.Popped -= PopupNavigationOnPopped;
        }
    }

    /// <summary>
    /// Reads the settings store on every call, so a change to protection takes effect with the next
    /// command.
    /// </summary>
    private bool PasswordActive()
    {
        return _settingsStore.Get().IsProtectionEnabled;
    }

    /// <summary>
    ///     Combines the asynchronous initialization steps to avoid async void handlers.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            await CheckAndRequestCameraPermissionsAsync();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "InitializeAsync failed with exception");
            // Catches what escapes CheckAndRequestCameraPermissionsAsync, such as a failure of the
            // alert shown in its own catch block.
            await _dialogService.DisplayAlertAsync("Error", "Initialization failed", "OK");
        }
    }

    /// <summary>
    ///     Checks if permissions are granted and requests permissions if necessary.
    /// </summary>
    private async Task CheckAndRequestCameraPermissionsAsync()
    {
        try
        {
            if (_cameraPermissions is null)
            {
                // With no permission service there is nothing to ask, so scanning is treated as
                // not allowed.
                AuthorizationStatus = false;
                return;
            }
            // If this call throws, AuthorizationStatus is not assigned and the user sees the
            // exception message in an alert.
            AuthorizationStatus = await _cameraPermissions.CheckAndRequestPermissionAsync();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "CheckAndRequestCameraPermissionsAsync failed with exception");
            await _dialogService.DisplayAlertAsync("Error", $"CheckAndRequest for camera permissions failed: {e.Message}", "OK");
        }
    }

    /// <summary>
    ///     Command that's executed when the View Appears.
    /// </summary>
    [RelayCommand]
    private async Task Appearing()
    {
        _profileManagementViewModel.DeleteActive = false;
        // For example, on the first appearance the check runs; if permission is denied, every
        // later appearance asks again until AuthorizationStatus becomes true.
        if (!_isInitialized || !AuthorizationStatus)
        {
            await InitializeAsync();
            _isInitialized = true;
        }
    }

    [RelayCommand]
    private async Task AddProfile()
    {
        try
        {
            if (PasswordActive())
            {
                _createProfile = true;
                await _popupNavigation.PushAsync(new PasswordPopupPage(), true);
                _popupNavigation.Popped += PopupNavigationOnPopped;
            }
            else
            {
                await Shell.Current.GoToAsync(nameof(CreateProfilePage));
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unable to open the profile creation page");
        }
    }

    [RelayCommand]
    private async Task ScanQrCode()
    {
        try
        {
            if (PasswordActive())
            {
                _scanQrCode = true;
                await _popupNavigation.PushAsync(new PasswordPopupPage(), true);
                _popupNavigation.Popped += PopupNavigationOnPopped;
            }
            else
            {
                // Permission is checked again before every scan, so a grant or revocation made
                // since the last appearance is honored.
                await InitializeAsync();

                // BarcodeReaderPage receives ByodMode set to false as a navigation query
                // parameter.
                var queryParams = new ShellNavigationQueryParameters()
                {
                    {"ByodMode", false}
                };

                if (AuthorizationStatus)
                {
                    await Shell.Current.GoToAsync(nameof(BarcodeReaderPage), queryParams);
                }
                else
                {
                    await _dialogService.DisplayAlertAsync("Error", "No camera permissions", "OK");
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unable to open the QR code scanner");
        }
    }
}
