using Microsoft.Maui.Controls.Shapes;
using Mopups.Pages;
using Mopups.Services;

namespace Zenmetix.Vision.Model.Services;

/// <summary>
/// Shows a short toast message (e.g. "Reloading") at the bottom of the current page.
/// Plattform-specific implementation because MAUI has no api for a toast message:
/// - Windows: in-page overlay (Panel) — a ContentPage-based popup is not shown by MAUI on Windows.
/// - Other platforms: MOPUPS popup page (transparent background, input passes through).
/// </summary>
public static class ToastService
{
    /// <summary>
    /// Time on screen before fading out; total lifetime is about 2.7 s.
    /// </summary>
    private const int VisibleMs = 2500;
    private const int FadeOutMs = 200;

    public static void Show(string message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return;
        }

        // UI thread safe: Button.Clicked can be raised on background thread
        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (OperatingSystem.IsWindows())
            {
                await ShowInPageAsync(message);
            }
            else
            {
                await ShowInMopupsAsync(message);
            }
        });
    }

    /// <summary>Windows: overlay in the root Grid of the current page.</summary>
    private static async Task ShowInPageAsync(string message)
    {
        var host = FindHost();
        if (host == null)
        {
            return;
        }

        var toast = BuildToast(message);

        // Span across all rows/columns: bottom of the page (all views have Alignment Fill, so first row loads the full height).
        Grid.SetRowSpan(toast, Math.Max(1, host.RowDefinitions.Count));
        Grid.SetColumnSpan(toast, Math.Max(1, host.ColumnDefinitions.Count));

        host.Children.Add(toast);
        try
        {
            await Task.Delay(VisibleMs);
            await toast.FadeToAsync(0, FadeOutMs, Easing.CubicIn);
        }
        catch
        {
            // Page gets disposed during fade-out: nothing to do
        }
        finally
        {
            // The page may already have removed the toast when it was disposed.
            if (host.Children.Contains(toast))
            {
                host.Children.Remove(toast);
            }
        }
    }

    /// <summary>Non-Windows platforms: MOPUPS popup page (transparent background, input passes through).</summary>
    private static async Task ShowInMopupsAsync(string message)
    {
        var popup = new ToastOverlay(message);

        try
        {
            // PushAsync without animations: instant appearance even while navigation animation is running
            await MopupService.Instance.PushAsync(popup, false);
            await Task.Delay(VisibleMs);
            // The popup may already be gone, for example when other popups were cleared during the
            // delay.
            if (MopupService.Instance.PopupStack.Contains(popup))
            {
                await popup.Content.FadeToAsync(0, FadeOutMs, Easing.CubicIn);
                await MopupService.Instance.RemovePageAsync(popup, false);
            }
        }
        catch
        {
            // Will be ignored
            try
            {
                if (MopupService.Instance.PopupStack.Contains(popup))
                {
                    await MopupService.Instance.RemovePageAsync(popup, false);
                }
            }
            catch
            {
                // Will be ignored
            }
        }
    }

    /// <summary>Determines root grid of the current page. Only platforms with ContentPage as root (NOT Android/iOS: AppShell).</summary>
    private static Grid? FindHost()
    {
        var page = Application.Current?.Windows.FirstOrDefault()?.Page;
        while (page is Shell shell) page = shell.CurrentPage;

        // Only a ContentPage whose root is a Grid can host the overlay; otherwise nothing is shown
        // on Windows.
        if (page is ContentPage { Content: Grid hostGrid })
        {
            return hostGrid;
        }

        return null;
    }

    /// <summary>Pill: white text on neutral semi-transparent background (works on light and dark pages).</summary>
    private static Border BuildToast(string text)
    {
        // Phone: much smaller as Text measurement gets cut off as using system font with location independent line height
        var phone = DeviceInfo.Current.Idiom == DeviceIdiom.Phone;
        var fontSize = phone ? 12d : 16d; // phone: logical few pt
        Thickness padding = phone ? new(8, 6) : new(12);
        var cornerRadius = phone ? 8d : 10d;
        var bottomMargin = phone ? 40d : 80d; // wider spacing from taskbar to not cover "Reset to default" (tablet)

        return new()
        {
            BackgroundColor = Color.FromArgb("#DD333333"),
            Stroke = Colors.Transparent,
            StrokeThickness = 0d,
            StrokeShape = new RoundRectangle { CornerRadius = new(cornerRadius) },
            Padding = padding,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.End,
            Margin = new(0d, 0d, 0d, bottomMargin),
            InputTransparent = true, // must not consume the click
            Content = new Label
            {
                Text = text,
                TextColor = Colors.White,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = fontSize
            }
        };
    }

    /// <summary>Transparent full-screen popup page with pill content at the bottom (non-Windows platforms).</summary>
    private sealed class ToastOverlay : PopupPage
    {
        public ToastOverlay(string message)
        {
            BackgroundColor = Colors.Transparent;
            BackgroundInputTransparent = true; // input passes through
            HasSystemPadding = false;
            CloseWhenBackgroundIsClicked = false;

            Content = BuildToast(message);
        }
    }
}
