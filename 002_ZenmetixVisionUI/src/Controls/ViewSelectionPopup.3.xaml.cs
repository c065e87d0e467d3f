using Mopups.Pages;
using Microsoft.Maui.Controls.Xaml;
using Zenmetix.Vision.UI.ViewModels;
using Zenmetix.Vision.Model.Models;

namespace Zenmetix.Vision.UI.Controls;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ViewSelectionPopup : PopupPage
{
    public ViewSelectionPopup()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Keeps a HandledImageView's tint and preview image in step with one VisualisationViewEntry, blue
/// while the entry is enabled.
/// </summary>
public class ControlViewColorBehavior : Behavior<Zenmetix.Vision.UI.Helpers.HandledImageView>
{
    public VisualisationViewEntry? viewModel { get; set; }

    protected override void OnAttachedTo(Zenmetix.Vision.UI.Helpers.HandledImageView bindable)
    {
        // The entry must be set before the behavior is attached; if it is still null then, the
        // view is never tinted or updated.
        if (viewModel != null)
        {
            // Tint once at attach time, because PropertyChanged only reports later changes.
            UpdateIsSelected(bindable, viewModel.IsEnabled);
            viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(VisualisationViewEntry.IsEnabled))
                {
                    UpdateIsSelected(bindable, viewModel.IsEnabled);
                }

                if (e.PropertyName == nameof(VisualisationViewEntry.PreviewImage))
                {
                    UpdateImage(bindable, viewModel.PreviewImage);
                }
            };
        }
        base.OnAttachedTo(bindable);
    }
    
    private void UpdateIsSelected(Zenmetix.Vision.UI.Helpers.HandledImageView bindable, bool isEnabled)
    {
        if (isEnabled)
        {
            bindable.Color = Color.FromArgb("#507DE0");
        }
        else
        {
            bindable.Color = (Color)Application.Current.Resources["PrimaryDarkText"];
        }
    }

    /// <summary>
    /// A null image leaves the previous preview in place rather than clearing it.
    /// </summary>
    private void UpdateImage(Zenmetix.Vision.UI.Helpers.HandledImageView bindable, ImageSource? image)
    {
        if (image != null)
        {
            bindable.Source = image;
        }
    }
}
