using Zenmetix.Vision.UI.ViewModels;

namespace Zenmetix.Vision.UI.Views
{
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// Page does nothing itself; bindings resolve against the injected view model.
        /// </summary>
        public SettingsPage(SettingsViewModel viewModel)
        {
            InitializeComponent();
            // Set after InitializeComponent so XAML bindings attach to this model.
            BindingContext = viewModel;
        }
    }
}
