/*
 * Runs a full-screen popup that lets the user pick a view or window tile and sizes its layout to
 * the current app window. When the popup appears it reads the first application window's size, or
 * falls back to the main display's size converted by density. From that size it derives the card
 * size, the padding, the gaps, the row heights and the label font sizes, and writes them onto the
 * named XAML elements. A tap closes the popup unless the tapped entry is found and disabled.
 * Dismissal publishes hub messages that remove the blur and refresh the previews. A separate
 * behavior keeps an image view's tint and source in step with one menu entry.
 */
using Zenmetix.Vision.Model.Constants;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Services;
using Zenmetix.Vision.UI.ViewModels;
using Mopups.Pages;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Mopups.Services;

namespace Zenmetix.Vision.UI.Controls;

/// <summary>
/// Popup showing a 2-section grid of view tiles and window tiles.
/// Pressing a tile closes the popup.
/// </summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ViewSelectionPopup : PopupPage
{
    /// <summary>
    /// Set true only when SizePopupToWindow runs to its end, so OnAppearing can tell whether a
    /// delayed retry is needed.
    /// </summary>
    private bool _sizeApplied;

    public ViewSelectionPopup()
    {
        InitializeComponent();
    }

    public ViewSelectionPopup(ViewSelectionPageViewModel viewModel)
    {
        InitializeComponent();

        BindingContext = viewModel;
    }

    private async void OnTileTapped(object? sender, TappedEventArgs e)
    {
        // A missing parameter, or one that is not this identifier type, gives null and skips the
        // enabled check, so the popup just closes.
        VisualisationWindowIdentifier? identifier = e.Parameter as VisualisationWindowIdentifier?;

        // Disabled windows can't be opened
        if (identifier is not null && identifier != VisualisationWindowIdentifier.None)
        {
            IViewMenuEntryService? entryService = ServiceHelper.GetService<IViewMenuEntryService>();

            if (entryService is not null)
            {
                VisualisationViewEntry? entry = null;
                // Linear search for the first entry with a matching identifier; if none matches,
                // entry stays null and the tap still closes the popup.
                foreach (VisualisationViewEntry candidate in entryService.ViewMenuEntries)
                {
                    if (candidate.Identifier == identifier.Value)
                    {
                        entry = candidate;
                        break;
                    }
                }

                // Only an entry that is found and disabled blocks closing; a missing service also
                // falls through to closing.
                if (entry is not null && !entry.IsEnabled)
                {
                    return;
                }
            }
        }

        try
        {
            // Errors from removing the page are swallowed so a failed dismissal cannot escape this
            // async void handler.
            await MopupService.Instance.RemovePageAsync(this, true);
        }
        catch
        {
            // ignore
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Reset on every appearance so a size from an earlier showing does not suppress the retry.
        _sizeApplied = false;
        SizePopupToWindow();

        if (!_sizeApplied)
        {
            // If the window or card had no size yet, sizing is retried once after 50 ms; there is
            // no further retry if that attempt also bails out.
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(50), SizePopupToWindow);
        }
    }

    private void SizePopupToWindow()
    {
        if (PopupCard is null)
        {
            return;
        }

        double windowWidth = 0;
        double windowHeight = 0;

        IReadOnlyList<Window>? windows = Application.Current?.Windows;
        // Only the first application window is measured, even if several exist.
        Window? window = (windows is not null && windows.Count > 0) ? windows[0] : null;

        if (window is not null && window.Width > 0 && window.Height > 0)
        {
            windowWidth = window.Width;
            windowHeight = window.Height;
        }
        else
        {
            DisplayInfo display = DeviceDisplay.Current.MainDisplayInfo;

            if (display.Density > 0)
            {
                // The display reports pixels, so dividing by density gives device-independent
                // units; for example, 2560 px at density 2 gives 1280.
                windowWidth = display.Width / display.Density;
                windowHeight = display.Height / display.Density;
            }
        }

        // With no usable size, nothing is changed and _sizeApplied stays false.
        if (windowWidth <= 0 || windowHeight <= 0)
        {
            return;
        }

        // 70% / 90% of the window, capped at 1700 x 1200 total
        double popupWidth = Math.Min(windowWidth * 0.70, 1700.0);
        // Example: a 1600 x 900 window gives a 1120 x 810 card, and a 3000 x 2000 window hits the
        // caps at 1700 x 1200.
        double popupHeight = Math.Min(windowHeight * 0.90, 1200.0);

        PopupCard.MaximumWidthRequest = popupWidth;
        PopupCard.MaximumHeightRequest = popupHeight;

        // Outer padding scales with the card
        double horizontalPadding = popupWidth * 0.04;
        double verticalPadding = popupHeight * 0.05;
        PopupCard.Padding = new Thickness(horizontalPadding, verticalPadding);

        // With the 1120 x 810 card, the padding is 44.8 x 40.5 and the content area is 1030.4 x
        // 729; the 120 floor keeps tiny windows from going negative.
        double contentWidth = Math.Max(120.0, popupWidth - horizontalPadding * 2);
        double contentHeight = Math.Max(120.0, popupHeight - verticalPadding * 2);

        double sectionSpacing = contentHeight * 0.06;
        double headerMargin = contentHeight * 0.025;

        // Header text scaled to the popup height
        double headerFontSize = Math.Clamp(contentHeight * 0.04, 9.0, 14.0);

        if (ViewsHeaderGrid is not null) ViewsHeaderGrid.Margin = new Thickness(0, 0, 0, headerMargin);
        if (WindowsHeaderGrid is not null) WindowsHeaderGrid.Margin = new Thickness(0, 0, 0, headerMargin);
        if (ViewsHeaderLabel is not null) ViewsHeaderLabel.FontSize = headerFontSize;
        if (WindowsHeaderLabel is not null) WindowsHeaderLabel.FontSize = headerFontSize;

        // Smaller gaps between windows than views
        double viewColumnGap = contentWidth * 0.02;
        double windowColumnGap = contentWidth * 0.018;

        if (ViewsTilesGrid is not null)
        {
            ViewsTilesGrid.ColumnSpacing = viewColumnGap;
            ViewsTilesGrid.Margin = new Thickness(0, 0, 0, sectionSpacing);
        }

        if (WindowsTilesGrid is not null)
        {
            WindowsTilesGrid.ColumnSpacing = windowColumnGap;
        }

        // 3 columns for views, 4 for windows (matching the tiles XAML widths)
        double viewTileWidth = (contentWidth - viewColumnGap * 2) / 3.0;
        // Three view columns share two gaps and four window columns share three; with 1030.4 wide,
        // the tiles come to about 329.7 and 243.7.
        double windowTileWidth = (contentWidth - windowColumnGap * 3) / 4.0;

        // Tile aspect ratios differ, so give them separate row heights
        double availableRowsHeight = Math.Max(60.0, contentHeight - (headerFontSize + headerMargin) * 2 - sectionSpacing);
        // Each row is the smaller of 0.6 times its tile width and a share of the height left after
        // two headers and the section gap; in the example that gives 197.8 for views and 146.2 for
        // windows.
        double rowBaseline = Math.Min(viewTileWidth * 0.6, availableRowsHeight * 0.55);
        double windowRowBaseline = Math.Min(windowTileWidth * 0.6, availableRowsHeight * 0.42);

        // Row heights are fixed values, so the tiles do not size their own rows.
        ViewsRow.Height = new GridLength(rowBaseline);
        WindowsRow.Height = new GridLength(windowRowBaseline);

        // Numbers scale with their own (already final) row height
        double viewNumberFont = Math.Clamp(rowBaseline * 0.55, 18.0, 100.0);
        double windowNumberFont = Math.Clamp(windowRowBaseline * 0.5, 14.0, 80.0);
        // The close glyph follows the shorter of the two rows; 146.2 × 0.13 ≈ 19 clamps to 14,
        // which gives padding of 8.4 x 3.5 and a margin of 7.
        double closeFont = Math.Clamp(Math.Min(rowBaseline, windowRowBaseline) * 0.13, 9.0, 14.0);
        double closePaddingX = closeFont * 0.6;
        double closePaddingY = closeFont * 0.25;
        double closeMargin = closeFont * 0.5;

        ApplyTileFontSizes(ViewsTilesGrid, viewNumberFont, closeFont, closePaddingX, closePaddingY, closeMargin);
        ApplyTileFontSizes(WindowsTilesGrid, windowNumberFont, closeFont, closePaddingX, closePaddingY, closeMargin);

        _sizeApplied = true;
    }

    /// <summary>
    /// Expects each tile to be a Border whose Content is a Grid; any other children are skipped.
    /// </summary>
    private static void ApplyTileFontSizes(Grid? tilesGrid, double numberFont, double closeFont, double closePadX, double closePadY, double closeMargin)
    {
        if (tilesGrid is null)
        {
            return;
        }

        foreach (IView child in tilesGrid.Children)
        {
            if (child is not Border tile)
            {
                continue;
            }

            if (tile.Content is not Grid innerGrid)
            {
                continue;
            }

            foreach (IView innerChild in innerGrid.Children)
            {
                if (innerChild is not Label label)
                {
                    continue;
                }

                // Labels are identified by their text: the "✕" glyph gets close-button sizing with
                // a top and right margin, integer text gets the number font, and every other label
                // keeps its XAML size.
                if (label.Text == "✕")
                {
                    label.FontSize = closeFont;
                    label.Padding = new Thickness(closePadX, closePadY);
                    label.Margin = new Thickness(0, closeMargin, closeMargin, 0);
                }
                else if (int.TryParse(label.Text, out _))
                {
                    label.FontSize = numberFont;
                }
            }
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // Unblur and refresh previews when dismissed
        try { ServiceHelper.GetService<IMessageHub>()?.Publish(new SetVisuBlurMessage(false)); } catch { }
        try { ServiceHelper.GetService<IMessageHub>()?.Publish(new RefreshVisuPreviewsMessage()); } catch { }
    }

    /// <summary>
    /// Builds an indexed binding path; for example, index 2 with "IsEnabled" yields
    /// "ViewMenuEntries[2].IsEnabled".
    /// </summary>
    private static string EntryPath(int index, string property) =>
        $"{nameof(ViewSelectionPageViewModel.ViewMenuEntries)}[{index}].{property}";

    /// <summary>
    /// The tile's visibility, its open command parameter and its preview image all bind to the same
    /// entry index, while the command itself binds to the view model.
    /// </summary>
    private static void BindEntryTile(VisualElement tile, TapGestureRecognizer openGesture, Image previewImage, int index)
    {
        tile.SetBinding(VisualElement.IsVisibleProperty, EntryPath(index, nameof(VisualisationViewEntry.IsVisible)));
        openGesture.SetBinding(TapGestureRecognizer.CommandProperty, nameof(ViewSelectionPageViewModel.GoToViewCommand));
        openGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, EntryPath(index, nameof(VisualisationViewEntry.Identifier)));
        previewImage.SetBinding(Image.SourceProperty, EntryPath(index, nameof(VisualisationViewEntry.PreviewImage)));
    }

    private static void BindEntryCloseButton(Button closeButton, int index)
    {
        closeButton.SetBinding(VisualElement.IsEnabledProperty, EntryPath(index, nameof(VisualisationViewEntry.IsEnabled)));
        closeButton.SetBinding(Button.CommandProperty, nameof(ViewSelectionPageViewModel.CloseViewCommand));
        closeButton.SetBinding(Button.CommandParameterProperty, EntryPath(index, nameof(VisualisationViewEntry.Identifier)));
    }
}

/// <summary>
/// Tints an image view by an entry's enabled state and swaps in that entry's new preview image
/// whenever the image changes.
/// </summary>
public class ControlViewColorBehavior : Behavior<Zenmetix.Vision.UI.Helpers.HandledImageView>
{
    /// <summary>
    /// Must be assigned before the behavior is attached; if it is null at attach time, no tint is
    /// applied and no updates are subscribed.
    /// </summary>
    public VisualisationViewEntry? viewModel { get; set; }

    protected override void OnAttachedTo(Zenmetix.Vision.UI.Helpers.HandledImageView bindable)
    {
        if (viewModel != null)
        {
            // The tint is set immediately, but the image is only set on later PreviewImage
            // changes, not from its current value.
            UpdateTint(bindable, viewModel.IsEnabled);
            // The handler captures bindable, so every attached view receives updates from this
            // entry.
            viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(VisualisationViewEntry.IsEnabled))
                {
                    UpdateTint(bindable, viewModel.IsEnabled);
                }

                if (e.PropertyName == nameof(VisualisationViewEntry.PreviewImage))
                {
                    UpdateImage(bindable, viewModel.PreviewImage);
                }
            };
        }
        base.OnAttachedTo(bindable);
    }
    
    private void UpdateTint(Zenmetix.Vision.UI.Helpers.HandledImageView bindable, bool isEnabled)
    {
        if (isEnabled)
        {
            bindable.Color = Color.FromArgb("#507DE0");
        }
        else
        {
            // Disabled entries take the app-level PrimaryDarkText resource instead of the fixed
            // enabled colour.
            bindable.Color = (Color)Application.Current.Resources["PrimaryDarkText"];
        }
    }

    private void UpdateImage(Zenmetix.Vision.UI.Helpers.HandledImageView bindable, ImageSource? image)
    {
        // A null image leaves the previously shown source in place.
        if (image != null)
        {
            bindable.Source = image;
        }
    }
}
