/*
 * Builds the barcode reader page from its XAML and binds it to the view model passed in.
 */
using Microsoft.Maui.Controls;
using Zenmetix.Vision.UI.ViewModels;
using CameraScanner.Maui;

namespace Zenmetix.Vision.UI.Views;
public partial class BarcodeReaderPage : ContentPage
{
    /// <summary>
    /// The caller must supply the view model, because the page has no parameterless constructor.
    /// </summary>
    public BarcodeReaderPage(BarcodeReaderViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
