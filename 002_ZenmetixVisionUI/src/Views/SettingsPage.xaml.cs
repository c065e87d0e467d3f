using Zenmetix.Vision.UI.ViewModels;
namespace Zenmetix.Vision.UI.Views;
public partial class SettingsPage : ContentPage
{
    public SettingsPage(SettingsViewModel settingsViewModel)
    {
        InitializeComponent();
        BindingContext = settingsViewModel;
    }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The scroll is not awaited and has no animation, so reopening the page starts at the top.
        // The title values below then match scroll position zero.
        MainScroll.ScrollToAsync(0, 0, false);
        MainTitle.Opacity = 1;
        MainTitle.TranslationY = 0;
        BarTitle.Opacity = 0;
    }
    void OnMainScrolled(object sender, ScrolledEventArgs e)
    {
        // Progress runs from 0 to 1 over the first 80 units of scroll and is clamped. For example,
        // ScrollY 40 gives 0.5, so the main title sits at half opacity and 8 units higher.
        double p = Math.Min(1, Math.Max(0, e.ScrollY / 80.0));
        MainTitle.Opacity = 1.0 - p;
        MainTitle.TranslationY = -p * 16;
        BarTitle.Opacity = p;
    }
    private async void OnIosBackButtonClicked(object sender, EventArgs e)
    {
        // If Shell navigation throws, this falls back to popping the navigation stack. Any failure
        // there is ignored.
        try { await Shell.Current.GoToAsync(".."); } catch { try { await Navigation.PopAsync(); } catch {} }
    }
}
