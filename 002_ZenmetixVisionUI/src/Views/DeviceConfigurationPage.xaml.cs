/*
 * Builds the page's XAML-defined controls, then binds them to the view model supplied to the
 * constructor.
 */
using Microsoft.Maui.Controls;
using Zenmetix.Vision.UI.ViewModels;

namespace Zenmetix.Vision.UI.Views;

public partial class DeviceConfigurationPage : ContentPage
{
    public DeviceConfigurationPage(DeviceConfigurationPageViewModel viewModel)
    {
        InitializeComponent();
        // Child elements inherit this binding context unless they set their own.
        BindingContext = viewModel;
    }
}
