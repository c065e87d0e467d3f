/*
 * Adapts the main page to phone landscape. On each size change it swaps which header elements are
 * visible and tightens the section header margin. It also forces list view, saving the user's
 * list/grid choice so it can be restored in portrait. The view switch additionally follows the
 * profiles view model's HasProfiles, using the orientation flag stored by the last size change.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Zenmetix.Vision.UI.ViewModels;
using Zenmetix.Vision.UI.Views;
using Zenmetix.Vision.ViewModels;

namespace Zenmetix.Vision;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// The list/grid choice from before phone landscape; null when nothing is waiting to be
    /// restored.
    /// </summary>
    private bool? _userPreferredListView;
    private bool _isPhoneLandscape;

    public MainPage(MainViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        // The switch follows the profiles too, with the rule of the last size change.
        if (ProfileManagement.BindingContext is ProfileManagementViewModel profiles)
            profiles.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ProfileManagementViewModel.HasProfiles))
                    ViewSwitch.IsVisible = !_isPhoneLandscape && profiles.HasProfiles;
            };
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Counts as landscape only on a phone with a positive size that is wider than tall. For
        // example, 800x400 qualifies on a phone but not on a tablet, and zero sizes count as
        // portrait.
        var isPhoneLandscape = _isPhoneLandscape = DeviceInfo.Current.Idiom == DeviceIdiom.Phone
            && width > 0 && height > 0 && width > height;

        if (BrandLabel != null)
            BrandLabel.IsVisible = !isPhoneLandscape;

        if (HeroTitleInBar != null)
            HeroTitleInBar.IsVisible = isPhoneLandscape;

        if (HeroSection != null)
            HeroSection.IsVisible = !isPhoneLandscape;

        if (DeineProfileLabel != null)
            DeineProfileLabel.IsVisible = !isPhoneLandscape;

        if (ProfileCountInLeftGroup != null)
            ProfileCountInLeftGroup.IsVisible = isPhoneLandscape;

        if (ViewSwitch != null)
            ViewSwitch.IsVisible = !isPhoneLandscape &&
                (ProfileManagement?.BindingContext as ProfileManagementViewModel)?.HasProfiles == true;

        // Only phones get this margin; other idioms keep whatever margin the markup sets.
        if (SectionHeaderRow != null && DeviceInfo.Current.Idiom == DeviceIdiom.Phone)
            SectionHeaderRow.Margin = isPhoneLandscape
                ? new Thickness(0, 2, 0, 6)
                : new Thickness(0, 12, 0, 6);

        if (ProfileManagement?.BindingContext is ProfileManagementViewModel vm)
        {
            if (isPhoneLandscape)
            {
                // The ??= keeps the first saved choice, so repeated landscape size changes don't
                // overwrite it with the forced true.
                _userPreferredListView ??= vm.IsListView;
                vm.IsListView = true;
            }
            else if (_userPreferredListView.HasValue)
            {
                vm.IsListView = _userPreferredListView.Value;
                // Clearing lets the next landscape entry save afresh.
                _userPreferredListView = null;
            }
        }
    }
}
