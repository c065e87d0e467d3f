/*
 * Builds the page's controls from its XAML and binds them to the view model passed in.
 */
using Zenmetix.Vision.UI.ViewModels;

namespace Zenmetix.Vision.UI.Views;

public partial class AdvancedConfigurationPage : ContentPage
{
    public AdvancedConfigurationPage(AdvancedConfigurationPageViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
