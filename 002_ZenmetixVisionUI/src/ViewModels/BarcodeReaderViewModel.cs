using System.Threading;
using CameraScanner.Maui;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Zenmetix.Vision.Model.Localization;
using Zenmetix.Vision.Model.Services;

namespace Zenmetix.Vision.UI.ViewModels;
#pragma warning disable CA1848

/// <summary>
/// View model for barcode display and detection.
/// </summary>
public partial class BarcodeReaderViewModel : ViewModelBase, IQueryAttributable
{
    private readonly ByodService _byodService;
    private readonly ICameraPermissions _cameraPermissions;
    private readonly ILogger _logger;
    private readonly ITranslationProvider _translationProvider;
    /// <summary>
    /// Held for the whole of DetectionFinished so only one batch of results is handled at a time;
    /// capacity 1 with a zero wait means later detections return at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _scanResultLock = new(1, 1);
    
    private bool _byodMode;

    [ObservableProperty]
    private bool _isLoading;
    
    [ObservableProperty]
    private bool _scannerEnabled;

    [ObservableProperty]
    private bool _scannerPaused;

    [ObservableProperty]
    private bool _scannerVisible;

    [ObservableProperty]
    private bool _torchOn;

    /// <summary>
    /// Constructor
    /// </summary>
    public BarcodeReaderViewModel(ITranslationProvider translationProvider,
        ILogger<BarcodeReaderViewModel> logger, ByodService byodService, ICameraPermissions cameraPermissions)
    {
        _translationProvider = translationProvider;
        _logger = logger;
        _byodService = byodService;
        _cameraPermissions = cameraPermissions;
        ScannerEnabled = true;
        ScannerVisible = true;
        ScannerPaused = false;
        IsLoading = false;
    }

    /// <summary>
    /// Called when navigating to this view.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Retrieve parameters from app shell
        if (query.TryGetValue("ByodMode", out var mode))
        {
            _byodMode = (bool)mode;
        }
    }

    /// <summary>
    /// Called when a barcode is detected.
    /// </summary>
    [RelayCommand]
    public async Task DetectionFinished(BarcodeResult[] barcodeResults)
    {
        // Return if the scanner is already paused
        if (!await _scanResultLock.WaitAsync(TimeSpan.Zero))
        {
            // Skipping here also skips the finally block's Release, so the count is only released
            // by the call that acquired it.
            return;
        }
        
        try
        {
            // Return if no results were returned
            if (barcodeResults.Length == 0)
            {
                // Returning inside the try still runs the finally, so the lock is released and the
                // scanner stays unpaused.
                return;
            }
            
            // Pause scanner to evaluate results and show loading graphic
            ScannerPaused = true;
            
            var result = barcodeResults[0];
            
            // Validate the results - we're only looking for QR codes with the access key
            // A value that is no absolute URI counts as a code without an access key.
            Uri.TryCreate(barcodeResults[0].DisplayValue, UriKind.Absolute, out var uri);
            var query = System.Web.HttpUtility.ParseQueryString(uri?.Query ?? string.Empty);
            var accessKey = query["accessKey"];
            
            if (string.IsNullOrEmpty(accessKey))
            {
                // The message is used as a translation key by the outer catch, so it must match an
                // entry in the translation provider.
                throw new Exception("InvalidQrCode");
            }
            
            try
            {
                // Hide scanner
                ScannerVisible = false;
                
                // show loading graphic
                IsLoading = true;
                
                // If valid, load profile from QR code
                var newProfile = await _byodService.LoadProfileFromQrCode(new Uri(result.DisplayValue ?? string.Empty));
                
                if (newProfile == null)
                {
                    // Rethrown unchanged by the inner catch below, which maps every failure in
                    // this block to the same key.
                    throw new Exception("ProfileLoadError");
                }

                // Profile loaded - disable the scanner. There seems to be a bug in
                // Camera Scanner that causes the app to get stuck in a loop loading
                // the barcode reader continuously, so disable it once it's successfully
                // scanned.
                ScannerEnabled = false;

                // Navigate to the visualisation page
                if (_byodMode)
                {
                    // The double-slash route replaces the navigation stack, so in BYOD mode there
                    // is no MainPage to return to.
                    await Shell.Current.GoToAsync( $"//VisualisationPage");
                }
                else
                {
                    await Shell.Current.GoToAsync( $"//MainPage/VisualisationPage");
                }
            }
            catch (Exception)
            {
                // Unable to load profile - spinner is displayed, prompt user to return to scanner
                throw new Exception("ProfileLoadError");
            }
        }
        catch (Exception ex)
        {
            // Any failure, including an invalid code or a failed profile load, ends up here and
            // restores the scanner so another code can be read.
            _logger.LogError(ex, "HandleScanResultAsync failed with exception");
            ToastService.Show(_translationProvider.GetValue(ex.Message));
            
            // Restart the scanner
            ScannerPaused = false;
            ScannerVisible = true;
            IsLoading = false;
        }
        finally
        {
            _scanResultLock.Release();
        }
    }

    /// <summary>
    /// Called when the torch button is pressed.
    /// </summary>
    [RelayCommand]
    private void ToggleTorch()
    {
        TorchOn = !TorchOn;
    }

    /// <summary>
    /// Called when the cancel button is pressed.
    /// </summary>
    [RelayCommand]
    private async Task Cancel()
    {
        try
        {
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unable to cancel the barcode scan");
        }
    }

    /// <summary>
    /// Called when the page appears.
    /// </summary>
    [RelayCommand]
    public async Task Appearing()
    {
        // restart the scanner
        ScannerEnabled = true;
        // Resets the state left by a previous scan, since a successful scan disables the scanner
        // and hides it behind the loading graphic.
        ScannerVisible = true;
        ScannerPaused = false;
        IsLoading = false;

        try
        {
            // check for camera permissions (just in case...)
            var hasCameraPermission = await _cameraPermissions.CheckPermissionAsync();
            if (hasCameraPermission)
            {
                ScannerEnabled = true;
                ScannerPaused = false;
            }
            else
            {
                // The message is passed as the translation key, so this exact text must exist in
                // the translations.
                ToastService.Show(_translationProvider.GetValue("Check for camera permissions!"));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "There was an error checking the camera permission status");
            ToastService.Show(_translationProvider.GetValue("Check for camera permissions!"));
        }
    }
}
