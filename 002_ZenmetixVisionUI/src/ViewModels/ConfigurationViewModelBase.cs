using System.Reflection;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Zenmetix.Vision.Model.Localization;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Services;
#pragma warning disable CA1031

namespace Zenmetix.Vision.UI.ViewModels;

/// <summary>
/// View-model base class for configuration screens.
/// </summary>
public abstract partial class ConfigurationViewModelBase : ViewModelBase
{
    /// <summary>
    /// Holds a reference to the current profile.
    /// </summary>
    protected ConfigurationProfile? _profile;
    
    /// <summary>
    /// Translation provider.
    /// </summary>
    protected readonly ITranslationProvider _translationProvider;
    
    /// <summary>
    /// Constructor
    /// </summary>
    protected ConfigurationViewModelBase(ITranslationProvider translationProvider)
    {
        _translationProvider = translationProvider;
    }

    /// <summary>
    /// Return the current profile.
    /// </summary>
    public ConfigurationProfile? CurrentProfile => _profile;
    
    /// <summary>
    /// Command: leaving the current page with errors - inform the parent view
    /// view to disable or re-enable the nav buttons as required.
    /// </summary>
    [RelayCommand]
    public async Task Leave()
    {
        // Validate profile / cancel navigate
        var validationResult = await Validate(false);
        if (!validationResult)
        {
            // The alert is shown on the first window's page; with no page the user is not asked
            // and navigation goes ahead.
            var currentPage = Application.Current?.Windows.FirstOrDefault()?.Page;
            if (currentPage is not null)
            {
                var confirmed = await currentPage.DisplayAlertAsync(
                    _translationProvider.GetValue("ValidationErrors"),
                    _translationProvider.GetValue("ValidationErrorMessage"),
                    _translationProvider.GetValue("Yes"),
                    _translationProvider.GetValue("No"));
                
                // Yes leaves with errors, No stays on the page to correct them.
                if (!confirmed)
                {
                    return;
                }            
            }
        }

        if (_profile == null)
        {
            // Thrown after the user has confirmed, and outside the try below, so it is not turned
            // into a toast.
            throw new Exception("No profile");
        }
        
        // Return to previous page
        try
        {
            if (validationResult)
            {
                var navigationParameter = new Dictionary<string, object>
                {
                    ["profile"] = _profile,
                };
                // The profile is passed back only when valid; leaving with errors returns without
                // it, so the previous page gets no profile parameter.
                await Shell.Current.GoToAsync("..", navigationParameter);
            }
            else
            {
                await Shell.Current.GoToAsync("..");
            }
        }
        catch (Exception ex)
        {
            ToastService.Show($"{_translationProvider.GetValue("Unknown")}: {ex}");
        }
    }
    
    /// <summary>
    /// Validate each property.
    /// </summary>
    protected void ValidateAndSave(string propertyName, string errorPropertyName, string profilePropertyName, object? value)
    {
        // validate property
        ValidateProperty(value, propertyName);
        
        // update error message display on the ui
        if (errorPropertyName is not null)
        {
            // Raised even when validation passed so the UI clears a previously shown error
            // message.
            OnPropertyChanged(errorPropertyName);
        }

        if (GetErrors(propertyName).Any())
        {
            // An invalid value is never written to the profile, which keeps the last valid value.
            return;
        }

        // set profile property
        var profileProperty = typeof(ConfigurationProfile).GetProperty(profilePropertyName);
        // Looked up by name at run time; an unknown name gives null and the value is silently not
        // stored.
        profileProperty?.SetValue(_profile, value);
    }

    /// <summary>
    /// Command: validate all form properties.
    /// </summary>
    public async Task<bool> ValidateProperties()
    {
        return await Validate(false);
    }

    /// <summary>
    /// Validate all properties
    /// </summary>
    protected abstract Task<bool> Validate(bool showToast);
}
