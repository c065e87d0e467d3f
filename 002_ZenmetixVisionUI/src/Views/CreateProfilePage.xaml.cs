using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Zenmetix.Vision.UI.ViewModels;
using System.ComponentModel;

namespace Zenmetix.Vision.UI.Views;

public partial class CreateProfilePage : ContentPage
{
    // Original text of the tab buttons, captured the first time OnSizeAllocated runs.
    // Used to restore the Text after it has been blanked on narrow phone widths.
    private string? _tab0Original;
    private string? _tab1Original;
    private string? _tab2Original;
    private string? _tab3Original;

    public CreateProfilePage(CreateProfilePageViewModel createProfilePageViewModel)
    {
        InitializeComponent();
        BindingContext = createProfilePageViewModel;

        // Re-scroll the inner page-content scroll to the top whenever the active
        // tab changes so switching from Links to Host (or vice versa) doesn't
        // leave the user mid-scroll on top of the new tab's content.
        createProfilePageViewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);

        // Capture the original Text values once (first measure only).
        if (_tab0Original == null)
        {
            // If Tab0Button has no text yet, this capture runs again on the next size allocation.
            _tab0Original = Tab0Button?.Text;
            _tab1Original = Tab1Button?.Text;
            _tab2Original = Tab2Button?.Text;
            _tab3Original = Tab3Button?.Text;
        }

        var isPhone = DeviceInfo.Current.Idiom == DeviceIdiom.Phone;
        // Compact mode applies only to phones narrower than 500; tablets and desktops always keep
        // their labels.
        var compact = isPhone && width < 500;

        // Blank the tab labels on narrow phones; restore them otherwise.
        if (Tab0Button != null) Tab0Button.Text = compact ? string.Empty : _tab0Original;
        if (Tab1Button != null) Tab1Button.Text = compact ? string.Empty : _tab1Original;
        if (Tab2Button != null) Tab2Button.Text = compact ? string.Empty : _tab2Original;
        if (Tab3Button != null) Tab3Button.Text = compact ? string.Empty : _tab3Original;

        // Hide the badges on phones.
        if (BadgeText0 != null) BadgeText0.IsVisible = !isPhone;
        if (BadgeText1 != null) BadgeText1.IsVisible = !isPhone;
        if (BadgeText2 != null) BadgeText2.IsVisible = !isPhone;
        if (BadgeText3 != null) BadgeText3.IsVisible = !isPhone;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Pre-position the compact header so there's no flash: scroll the
        // inner page-content to the top and keep the big block fully opaque.
        // When scrolling begins, OnMainScrolled fades it out and the compact
        // title fades in at the top.
        MainScroll.ScrollToAsync(0, 0, false);
        MainTitle.Opacity = 1;
        MainTitle.TranslationY = 0;
        BarTitle.Opacity = 0;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CreateProfilePageViewModel.SelectedTabIndex))
        {
            // Jumps without animation and is not awaited, so the property-change handler returns
            // at once.
            MainScroll.ScrollToAsync(0, 0, false);
        }
    }

    private void OnMainScrolled(object? sender, ScrolledEventArgs e)
    {
        // iOS large-title behaviour: as soon as the user scrolls — even a little
        // — fade the big title out and the compact title in. The 80 px denominator
        // gives a ~80 px ramp of the fade.
        var t = Math.Min(1d, Math.Max(0d, e.ScrollY / 80d));
        // Example: at ScrollY 40, t is 0.5, so the big title is half transparent and raised 8
        // units. Past 80, t stays at 1.
        MainTitle.Opacity = 1 - t;
        MainTitle.TranslationY = -t * 16;
        BarTitle.Opacity = t;
    }

    private void OnHostTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not Entry entry)
        {
            return;
        }

        // Removing before adding keeps exactly one handler per entry, even though this runs on
        // every keystroke.
        entry.SizeChanged -= OnHostEntrySizeChanged;
        entry.SizeChanged += OnHostEntrySizeChanged;
        entry.Loaded -= OnHostEntryLoaded;
        entry.Loaded += OnHostEntryLoaded;
        ScheduleFit(entry);
    }

    private void OnHostEntrySizeChanged(object? sender, EventArgs e)
    {
        if (sender is Entry entry)
        {
            ScheduleFit(entry);
        }
    }

    private void OnHostEntryLoaded(object? sender, EventArgs e)
    {
        if (sender is Entry entry)
        {
            ScheduleFit(entry);
        }
    }

    private void ScheduleFit(Entry entry)
    {
        // Defer so the measure/layout happens before we read entry.Width.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(50), () => FitHostFont(entry, entry.Text));
    }

    /// <summary>
    /// The text is read when the delayed call runs, so the latest value is fitted rather than the
    /// one seen when it was scheduled.
    /// </summary>
    private static void FitHostFont(Entry entry, string? text)
    {
        // Null text is treated the same as empty text.
        var natural = text?.Length ?? 0;
        if (natural == 0)
        {
            // Empty: clear so the platform-default placeholder font applies.
            entry.ClearValue(Entry.FontSizeProperty);
            return;
        }

        double maxFont;
        double minFont;
        if (DeviceInfo.Current.Idiom == DeviceIdiom.Desktop)
        {
            maxFont = 16;
            minFont = 11;
        }
        else if (DeviceInfo.Current.Idiom == DeviceIdiom.Tablet)
        {
            maxFont = 14;
            minFont = 10;
        }
        else
        {
            maxFont = 18;
            minFont = 12;
        }

        var width = entry.Width;
        if (width <= 0)
        {
            // No measurement yet; apply a length-based estimate on phones only.
            if (DeviceInfo.Current.Idiom != DeviceIdiom.Phone)
            {
                return;
            }

            // Shrinks 0.35 per character beyond 28, so a 38-char host on a phone gets 18 − 10 ×
            // 0.35 = 14.5, floored at minFont.
            var estimated = maxFont - Math.Max(0, natural - 28) * 0.35;
            entry.FontSize = Math.Max(minFont, estimated);
            return;
        }

        const double horizontalPadding = 44d;
        var available = width - horizontalPadding;
        if (available <= 0)
        {
            // When the entry is narrower than the padding, use the full width so the result stays
            // positive.
            available = width;
        }

        // Assume an average character width of 0.7 em.
        var fits = available / (natural * 0.7);
        // Example: a 300-wide entry gives 256 available. A 20-char host gives 256 / (20 × 0.7) ≈
        // 18.3, which caps to 18 on phones. A 40-char host gives ≈ 9.1, which is raised to the
        // phone minimum of 12.
        var newSize = Math.Min(maxFont, fits);
        if (newSize < minFont)
        {
            newSize = minFont;
        }

        entry.FontSize = newSize;
    }

    private async void OnIosBackButtonClicked(object? sender, EventArgs e)
    {
        try
        {
            // If Shell navigation throws, fall back to popping the navigation stack.
            await Shell.Current.GoToAsync("..");
        }
        catch
        {
            // A failure here is swallowed, because an exception escaping an async void handler
            // would not reach any caller.
            try { await Navigation.PopAsync(); } catch { }
        }
    }
}
