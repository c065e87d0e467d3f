using Microsoft.Maui.Controls;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.UI.ViewModels;

namespace Zenmetix.Vision.UI.Controls;

public partial class ViewSelectionPopup
{
    /// <summary>
    /// Builds a binding path into the indexed list, e.g. index 2 and "IsVisible" give
    /// "ViewMenuEntries[2].IsVisible"; paths resolve against the popup's binding context.
    /// </summary>
    private static string EntryPath(int index, string property) =>
        $"{nameof(ViewSelectionPageViewModel.ViewMenuEntries)}[{index}].{property}";

    private static void BindEntryTile(VisualElement tile, TapGestureRecognizer openGesture, Image previewImage, int index)
    {
        tile.SetBinding(VisualElement.IsVisibleProperty, EntryPath(index, nameof(VisualisationViewEntry.IsVisible)));
        // The command binds to the view model itself, not the entry; the entry's Identifier goes
        // as the parameter so one command serves every tile.
        openGesture.SetBinding(TapGestureRecognizer.CommandProperty, nameof(ViewSelectionPageViewModel.GoToViewCommand));
        openGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, EntryPath(index, nameof(VisualisationViewEntry.Identifier)));
        previewImage.SetBinding(Image.SourceProperty, EntryPath(index, nameof(VisualisationViewEntry.PreviewImage)));
    }

    private static void BindEntryCloseButton(Button closeButton, int index)
    {
        // Enabled state comes from the entry's IsEnabled, separate from the tile's IsVisible.
        closeButton.SetBinding(VisualElement.IsEnabledProperty, EntryPath(index, nameof(VisualisationViewEntry.IsEnabled)));
        closeButton.SetBinding(Button.CommandProperty, nameof(ViewSelectionPageViewModel.CloseViewCommand));
        closeButton.SetBinding(Button.CommandParameterProperty, EntryPath(index, nameof(VisualisationViewEntry.Identifier)));
    }
}
