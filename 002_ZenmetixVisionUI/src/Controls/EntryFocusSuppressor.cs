using Microsoft.Maui.Handlers;
#if WINDOWS
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
#endif
using UiEntry = Microsoft.Maui.Controls.Entry;
#if WINDOWS
using WinUIBorder = Microsoft.UI.Xaml.Controls.Border;
using WinUIBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
#endif

namespace Zenmetix.Vision.UI.Controls;

/// <summary>
/// Attached property for Entry controls; setting it true strips the WinUI TextBox border in every
/// visual state, including focused.
/// </summary>
public static class EntryFocusSuppressor
{
    public static readonly BindableProperty SuppressFocusBorderProperty =
        BindableProperty.CreateAttached(
            "SuppressFocusBorder",
            typeof(bool),
            typeof(EntryFocusSuppressor),
            defaultValue: false,
            propertyChanged: OnSuppressChanged);

    public static bool GetSuppressFocusBorder(BindableObject view)
        => (bool)view.GetValue(SuppressFocusBorderProperty);

    public static void SetSuppressFocusBorder(BindableObject view, bool value)
        => view.SetValue(SuppressFocusBorderProperty, value);

    private static void OnSuppressChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not UiEntry entry) return;

        if ((bool)newValue)
        {
            // Unsubscribing first keeps the handler attached once, even when the property is set
            // to true repeatedly.
            entry.HandlerChanged -= OnHandlerChanged;
            entry.HandlerChanged += OnHandlerChanged;
            // Applies at once for an entry that already has a handler; OnHandlerChanged covers one
            // created or replaced later.
            ApplyBorderless(entry);
        }
        else
        {
            // Resources already overridden are left as they are, so setting false only stops
            // reapplying them to later handlers.
            entry.HandlerChanged -= OnHandlerChanged;
        }
    }

    private static void OnHandlerChanged(object? sender, EventArgs e)
    {
        if (sender is UiEntry entry) ApplyBorderless(entry);
    }

    private static void ApplyBorderless(UiEntry entry)
    {
#if WINDOWS
        // Null before a handler exists or when the platform view is not a WinUI TextBox; then
        // nothing changes.
        var native = entry.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.TextBox;
        if (native is null) return;

        // Override the border brush states the TextBox template uses — transparent = no border.
        var transparentBrush = new WinUIBrush(Microsoft.UI.Colors.Transparent);
        native.Resources["TextControlBorderBrush"] = transparentBrush;
        native.Resources["TextControlBorderBrushPointerOver"] = transparentBrush;
        native.Resources["TextControlBorderBrushFocused"] = transparentBrush;
        native.Resources["TextControlBorderBrushDisabled"] = transparentBrush;
        // Zero thickness removes the space the border would take, not just its colour.
        native.BorderThickness = new Microsoft.UI.Xaml.Thickness(0);
#endif
    }
}
