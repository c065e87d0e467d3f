/*
 * Backs a settings page: each navigation to it loads the stored settings into observable,
 * validated properties, and SaveSettings writes the edited values back to the settings store,
 * publishes a zoom message and applies a derived color palette. Changing the theme selection takes
 * effect at once through its change handler, while color edits are only tracked and applied on
 * save, gated by _appColorChanged. The maintenance commands (sharing logs, opening the log folder,
 * removing certificates and clearing the web cache) share the IsBusy flag, so no maintenance
 * command can start while another one that sets it is running. Password fields are checked by
 * static validators whose error keys are translated for display through PasswordError and
 * RepeatPasswordError.
 */
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Mopups.Services;
using Zenmetix.Vision.Model.Helpers;
using Zenmetix.Vision.Model.Localization;
using Zenmetix.Vision.Model.Logging;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.Model.Security;
using Zenmetix.Vision.Model.Services;
using Zenmetix.Vision.Model.Settings;
using Zenmetix.Vision.UI.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace Zenmetix.Vision.UI.ViewModels;

public partial class SettingsViewModel : ViewModelBase, IQueryAttributable
{
    private readonly ICertificateStore _certificateStore;
    private readonly ILogger<SettingsViewModel> _logger;
    private readonly ISettingsStore _settingsStore;
    private readonly ITranslationProvider _translationProvider;
    private readonly IViewMenuEntryService _viewMenuEntryService;
    private readonly IWebCacheService _webCacheService;
    private readonly IMessageHub _messageHub;
    /// <summary>
    /// Set by any parseable change to AppColorHex and by a confirmed color picker, and cleared on
    /// each page load; SaveSettings writes the colors and reapplies the palette only when it is
    /// true.
    /// </summary>
    private bool _appColorChanged;
    private readonly IVersionService _versionService;
    [ObservableProperty]
    [CustomValidation(typeof(SettingsViewModel), nameof(ValidatePassword))]
    private string _password = "";

    [ObservableProperty]
    [CustomValidation(typeof(SettingsViewModel), nameof(ValidateRepeatPassword))]
    private string _repeatPassword = "";

    [ObservableProperty]
    private string _appBuild = "";

    [ObservableProperty]
    private string _appVersion = "";

    [ObservableProperty]
    private string _appColorHex = "#FF67C6C0";

    [ObservableProperty]
    private Color _appColorPreview = Color.FromArgb("#FF67C6C0");

    private string _savedColorHex = "#FF67C6C0";

    /// <summary>
    /// Holds the font color as text because the picker and the settings store use hex strings;
    /// FontColor is its parsed form for binding.
    /// </summary>
    private string _fontColorHex = "#FFFFFF";
    private string _savedFontColorHex = "#FFFFFF";

    [ObservableProperty]
    private Color _fontColor = Color.FromArgb("#FFFFFF");

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowZoomHint))]
    private bool _zoomEnabled;

    /// <summary>
    /// ZoomEnabled raises a change notification for this property, so the hint appears or hides as
    /// the switch is toggled.
    /// </summary>
    public bool ShowZoomHint => ZoomEnabled && OperatingSystem.IsWindows();

    public bool ShowOpenLogFolder => OperatingSystem.IsWindows();

    [ObservableProperty]
    private bool _protectionEnabled;

    [ObservableProperty]
    private bool _acceptUnknownCertificates;

    /// <summary>
    /// Each change re-evaluates CanExecute for the four maintenance commands, which disables them
    /// all while one task runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveCertificatesCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearWebCacheCommand))]
    [NotifyCanExecuteChangedFor(nameof(SendLogCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenLogFolderCommand))]
    private bool _isBusy;

    /// <summary>
    /// These flags mark which operation is running, next to the shared IsBusy guard.
    /// </summary>
    [ObservableProperty] private bool _isRemovingCertificates;
    [ObservableProperty] private bool _isClearingCache;
    [ObservableProperty] private bool _isSendingLog;

    [ObservableProperty]
    private int _selectedThemeIndex;

    public SettingsViewModel(ILogger<SettingsViewModel> logger,
        ITranslationProvider translationProvider,
        ISettingsStore settingsStore,
        ICertificateStore certificateStore,
        IViewMenuEntryService viewMenuEntryService,
        IWebCacheService webCacheService,
        IVersionService versionService,
        IMessageHub messageHub)
    {
        _logger = logger;
        _translationProvider = translationProvider;
        _settingsStore = settingsStore;
        _certificateStore = certificateStore;
        _viewMenuEntryService = viewMenuEntryService;
        _webCacheService = webCacheService;
        _versionService = versionService;
        _messageHub = messageHub;

        if (Application.Current != null)
        {
            // UserAppTheme's enum values Unspecified, Light and Dark map to 0, 1 and 2, the same
            // indexes that OnSelectedThemeIndexChanged switches on.
            SelectedThemeIndex = (int)Application.Current.UserAppTheme;
        }

        AppBuild = _versionService.BuildNumber;
        AppVersion = _versionService.VersionName;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        var settings = _settingsStore.Get();
        // Password is set before ProtectionEnabled, so its change handler validates against the
        // protection state left over from earlier; the ClearErrors call further down discards any
        // error raised here.
        Password = settings.Password ?? "";
        // The repeat field starts out equal to the stored password, so an unchanged password
        // passes the mismatch check on save.
        RepeatPassword = Password;
        ZoomEnabled = settings.EnableZoom;
        // The stored theme, not the platform's: its change handler applies it again.
        SelectedThemeIndex = (int)settings.Theme;
        ProtectionEnabled = settings.IsProtectionEnabled;
        AcceptUnknownCertificates = settings.AcceptUnknownCertificates;

        // primary color — fall back to #FF67C6C0 so the default color always applies
        var savedHex = string.IsNullOrWhiteSpace(settings.PrimaryColor)
            ? "#FF67C6C0"
            : settings.PrimaryColor!;
        // Assigning AppColorHex runs OnAppColorHexChanged, which updates the preview and sets
        // _appColorChanged.
        AppColorHex = savedHex;

        // font color — fall back to white
        _fontColorHex = string.IsNullOrWhiteSpace(settings.FontColorHex)
            ? "#FFFFFF"
            : settings.FontColorHex!;
        FontColor = ParseFontColorOrDefault(_fontColorHex);

        _savedColorHex = AppColorHex;
        _savedFontColorHex = _fontColorHex;
        // This reset has to come after the AppColorHex assignment, because its change handler has
        // just set the flag; without it every save would rewrite the colors.
        _appColorChanged = false; // always false on fresh page load

        // Drops validation errors raised by the change handlers while the fields were being
        // loaded, so the page opens with no error text; the two notifications refresh the bound
        // error strings.
        ClearErrors();
        OnPropertyChanged(nameof(PasswordError));
        OnPropertyChanged(nameof(RepeatPasswordError));
    }

    [RelayCommand]
    public async Task Cancel()
    {
        try
        {
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SettingsView: unable to cancel");
        }
    }

    /// <summary>
    /// OpenLogFolder never sets IsBusy itself, but it is still disabled while another maintenance
    /// command runs.
    /// </summary>
    private bool CanExecuteMaintenance() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanExecuteMaintenance))]
    public async Task SendLog()
    {
        IsBusy = true;
        IsSendingLog = true;
        try
        {
            // A missing folder is turned into an exception so it ends in the same toast and log
            // path as any failure to archive or share.
            if (!Directory.Exists(LogFolderPath))
            {
                throw new Exception(LogFolderPath + " does not exist");
            }

            _logger.LogInformation("The user is sharing the log files");
            // The archive is built synchronously on the calling thread before the share sheet
            // opens.
            var zipFilePath = CreateLogArchive();

            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = _translationProvider.GetValue("ShareLogFile"),
                File = new ShareFile(zipFilePath)
            });
        }
        catch (Exception e)
        {
            ToastService.Show(_translationProvider.GetValue("ErrorShareLog"));
            _logger.LogError(e, "Unable to share log file");
        }
        finally
        {
            IsSendingLog = false;
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteMaintenance))]
    public void OpenLogFolder()
    {
        try
        {
            var logFolderService = ServiceHelper.GetService<ILogFolderService>();
            if (logFolderService is null)
                return;

            logFolderService.Reveal(LogFolderPath, GetLatestLogFile()?.FullName);
        }
        catch (Exception ex)
        {
            ToastService.Show(_translationProvider.GetValue("ErrorOpenLogFolder"));
            _logger.LogError(ex, "Unable to open log folder");
        }
    }

    private static string LogFolderPath => AppLogging.LogDirectory;

    private static string CreateLogArchive()
    {
        // Clean up old zip files from cache
        foreach (var oldZip in Directory.GetFiles(FileSystem.CacheDirectory, "Logs-*.zip"))
            File.Delete(oldZip);

        // The local timestamp has one-second resolution, so each archive name is distinct unless
        // two are created within the same second.
        var zipFilePath = Path.Combine(FileSystem.CacheDirectory, $"Logs-{DateTime.Now:yyyyMMdd-HHmmss}.zip");

        using (var archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Create))
        {
            // Only top-level .txt files are packed; sorting by name gives a stable entry order,
            // and each entry is named after its file, with no folder path.
            foreach (var file in new DirectoryInfo(LogFolderPath)
                         .GetFiles("*.txt")
                         .OrderBy(file => file.Name))
            {
                // Open with FileShare.ReadWrite so logging can continue while we read
                using var stream = new FileStream(
                    file.FullName,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite);

                using var entryStream = archive.CreateEntry(file.Name).Open();
                stream.CopyTo(entryStream);
            }
        }

        return zipFilePath;
    }

    private static FileInfo? GetLatestLogFile()
    {
        // Returns null when the folder is missing or holds no .txt files; Reveal then gets a null
        // file name.
        var logDirectory = new DirectoryInfo(LogFolderPath);
        if (!logDirectory.Exists)
            return null;

        return logDirectory.GetFiles("*.txt", SearchOption.TopDirectoryOnly)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// A password is required only while protection is enabled; the returned message is a
    /// translation key, translated later by PasswordError.
    /// </summary>
    public static ValidationResult? ValidatePassword(string? value, ValidationContext context)
    {
        if (context.ObjectInstance is SettingsViewModel { ProtectionEnabled: true } && string.IsNullOrWhiteSpace(value))
        {
            return new ValidationResult("PasswordRequired");
        }

        return ValidationResult.Success;
    }

    /// <summary>
    /// With protection on, the repeat must be non-blank and match Password exactly with an ordinal
    /// comparison, so case or trailing spaces count as a mismatch; with protection off it always
    /// passes.
    /// </summary>
    public static ValidationResult? ValidateRepeatPassword(string? value, ValidationContext context)
    {
        if (context.ObjectInstance is SettingsViewModel { ProtectionEnabled: true } viewModel)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return new ValidationResult("PasswordRequired");
            }

            if (!string.Equals(value, viewModel.Password, StringComparison.Ordinal))
            {
                return new ValidationResult("PasswordMismatch");
            }
        }

        return ValidationResult.Success;
    }

    [RelayCommand]
    private async Task OpenColorPicker()
    {
        try
        {
            var popup = new ColorPickerPopup(AppColorHex, _fontColorHex);
            await Mopups.Services.MopupService.Instance.PushAsync(popup);

            // A cancelled popup returns here and leaves both colors and the change flag as they
            // were.
            var confirmed = await popup.WaitForResultAsync();
            if (!confirmed)
                return;

            _fontColorHex = popup.SelectedFontColorHex;
            FontColor     = ParseFontColorOrDefault(_fontColorHex);

            // If the hex differs and parses, the change handler updates the preview; setting the
            // flag below as well ensures a font-only change or an unchanged primary hex is still
            // saved.
            AppColorHex       = popup.SelectedHex;
            _appColorChanged  = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unable to open color picker");
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteMaintenance))]
    private async Task RemoveCertificates()
    {
        IsBusy = true;
        IsRemovingCertificates = true;
        try
        {
            // Reset the menu cache in the background
            _ = Task.Run(async () =>
            {
                try
                {
                    await _viewMenuEntryService.ResetViewMenus();
                }
                catch
                {
                    /* ignore */
                }
            });

            await _certificateStore.RemoveCertificates();
            // Published only after the store has been emptied, so receivers see the state without
            // certificates.
            _messageHub.Publish(new RemoveCertificatesMessage());
            _logger.LogInformation("All stored certificates were removed by the user");
            ToastService.Show(_translationProvider.GetValue("CertificatesRemovedMessage"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unable to remove certificates");
        }
        finally
        {
            IsRemovingCertificates = false;
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteMaintenance))]
    private async Task ClearWebCache()
    {
        IsBusy = true;
        IsClearingCache = true;
        try
        {
            await _webCacheService.DeleteWebCacheAsync();
            _logger.LogInformation("The web cache was cleared by the user");
            ToastService.Show(_translationProvider.GetValue("WebCacheClearedMessage"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unable to clear web cache");
            ToastService.Show(_translationProvider.GetValue("WebCacheClearError"));
        }
        finally
        {
            IsClearingCache = false;
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveSettings()
    {
        try
        {
            // Trigger full validation (also checks RepeatPassword cross-field)
            ValidateAllProperties();
            OnPropertyChanged(nameof(PasswordError));
            OnPropertyChanged(nameof(RepeatPasswordError));

            // Block save if there are validation errors
            if (HasErrors)
            {
                ToastService.Show(_translationProvider.GetValue("SaveValidationErrorsSettings"));
                return;
            }

            // The current stored object is changed field by field, so settings this page doesn't
            // edit are kept as stored.
            var settings = _settingsStore.Get();
            settings.Password = Password;
            settings.EnableZoom = ZoomEnabled;
            settings.AcceptUnknownCertificates = AcceptUnknownCertificates;
            settings.IsProtectionEnabled = ProtectionEnabled;
            settings.Theme = (AppTheme)SelectedThemeIndex;

            if (_appColorChanged)
            {
                // An unparseable hex leaves the stored primary color as it was, but the font color
                // is still written.
                var parsed = ColorPaletteHelper.TryParseHex(AppColorHex);
                if (parsed is not null)
                    settings.PrimaryColor = ColorPaletteHelper.ToHex(parsed);
                settings.FontColorHex = _fontColorHex;
            }

            _settingsStore.Save(settings);
            _logger.LogInformation(
                "App settings were saved: theme={Theme}, zoom={IsZoomEnabled}, passwordProtection={IsProtectionEnabled}, acceptUnknownCertificates={AcceptUnknownCertificates}",
                settings.Theme,
                settings.EnableZoom,
                settings.IsProtectionEnabled,
                settings.AcceptUnknownCertificates);
            // Published on every save, whether or not the zoom setting changed.
            _messageHub.Publish(new ZoomSettingChangedMessage { IsZoomEnabled = settings.EnableZoom });
            if (_appColorChanged)
            {
                // Derive works from the stored values; if it returns null, the palette currently
                // shown stays in place.
                var derived = ColorPaletteHelper.Derive(settings.PrimaryColor, settings.FontColorHex);
                if (derived is not null)
                    ColorPaletteHelper.ApplyPalette(derived);
            }

            // Navigating back happens before the confirmation toast; a navigation failure ends in
            // the error toast instead, although the settings are already saved.
            await Shell.Current.GoToAsync("..");
            ToastService.Show(_translationProvider.GetValue("SettingsSaved"));
        }
        catch (Exception ex)
        {
            ToastService.Show(_translationProvider.GetValue("ErrorSaveSettings"));
            _logger.LogError(ex, "Unable to save the settings");
        }
    }

    private static Color ParseFontColorOrDefault(string? hex)
    {
        // Blank or unparseable input, including any exception thrown by Color.FromArgb, yields
        // white.
        try
        {
            if (!string.IsNullOrWhiteSpace(hex))
                return Color.FromArgb(hex);
        }
        catch { }
        return Colors.White;
    }

    partial void OnPasswordChanged(string value)
    {
        // RepeatPassword is revalidated as well because its mismatch check depends on Password;
        // with protection off nothing is revalidated here.
        if (ProtectionEnabled)
        {
            ValidateProperty(value, nameof(Password));
            ValidateProperty(RepeatPassword, nameof(RepeatPassword));
            OnPropertyChanged(nameof(PasswordError));
            OnPropertyChanged(nameof(RepeatPasswordError));
        }
    }

    partial void OnProtectionEnabledChanged(bool value)
    {
        // Turning protection off empties both fields; their handlers then skip validation because
        // ProtectionEnabled is already false.
        if (!value)
        {
            Password = string.Empty;
            RepeatPassword = string.Empty;
        }

        // With protection off, every validator succeeds, so this clears old errors; switching it
        // on with empty fields shows "PasswordRequired" at once.
        ValidateAllProperties();
        OnPropertyChanged(nameof(PasswordError));
        OnPropertyChanged(nameof(RepeatPasswordError));
    }

    partial void OnRepeatPasswordChanged(string value)
    {
        if (ProtectionEnabled)
        {
            ValidateProperty(value, nameof(RepeatPassword));
            OnPropertyChanged(nameof(RepeatPasswordError));
        }
    }

    partial void OnSelectedThemeIndexChanged(int value)
    {
        if (Application.Current != null)
        {
            // Only indexes 0 to 2 change the theme; any other value leaves the current theme
            // unchanged.
            switch (value)
            {
                case 0: // System
                    Application.Current.UserAppTheme = AppTheme.Unspecified;
                    break;
                case 1:
                    Application.Current.UserAppTheme = AppTheme.Light;
                    break;
                case 2:
                    Application.Current.UserAppTheme = AppTheme.Dark;
                    break;
            }
        }
    }

    partial void OnAppColorHexChanged(string value)
    {
        // An unparseable value leaves both the preview and the change flag untouched, so typing a
        // partial hex doesn't mark the color as changed.
        var parsedColor = ColorPaletteHelper.TryParseHex(value);
        if (parsedColor is not null)
        {
            AppColorPreview = parsedColor;
            _appColorChanged = true;
        }
    }

    /// <summary>
    /// Each error message is a translation key, and a null message uses "Unknown error" as the key;
    /// several errors are joined with ", " and no errors give an empty string.
    /// </summary>
    public string PasswordError => string.Join(", ", GetErrors(nameof(Password)).Select(e => _translationProvider.GetValue(e.ErrorMessage ?? "Unknown error")));

    /// <summary>
    /// Built the same way as PasswordError, from the errors recorded for RepeatPassword.
    /// </summary>
    public string RepeatPasswordError => string.Join(", ", GetErrors(nameof(RepeatPassword)).Select(e => _translationProvider.GetValue(e.ErrorMessage ?? "Unknown error")));
}
