/*
 * Each time the trigger fires, this swaps an image button's font glyph and flips HidePassword,
 * raising PropertyChanged so bindings on that flag update.
 */
using System.ComponentModel;

namespace Zenmetix.Vision.UI.Behaviors;

public class ShowPasswordTriggerAction : TriggerAction<ImageButton>, INotifyPropertyChanged
{
    private bool _hidePassword = true;
    public string ShowIcon { get; set; } = string.Empty;

    public string HideIcon { get; set; } = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool HidePassword
    {
        get => _hidePassword;
        set
        {
            // Raises the event only on a real change.
            if (_hidePassword != value)
            {
                _hidePassword = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.HidePassword)));
            }
        }
    }
    protected override void Invoke(ImageButton sender)
    {
        var source = sender.Source as FontImageSource;
        // Builds a new icon that keeps the current font family, size and color, falling back to
        // MaterialSymbols, 18, then LightTextColor or white.
        sender.Source = new FontImageSource
        {
            FontFamily = source?.FontFamily ?? "MaterialSymbols",
            Size = source?.Size ?? 18,
            Color = source?.Color ?? 
            (Application.Current?.Resources.TryGetValue("LightTextColor", out var value) == true
            && value is Color color ? color : Colors.White),
            Glyph = HidePassword ? ShowIcon : HideIcon
        };

        // The flag flips after the glyph is chosen, so the new icon reflects the state before the
        // toggle.
        HidePassword = !HidePassword;
    }
}
