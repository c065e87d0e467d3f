/*
 * Builds a MAUI page from its XAML and binds it to a supplied view model.
 */
namespace Zenmetix.Vision.UI.Views;

public partial class BackupConfigurationPage : Microsoft.Maui.Controls.ContentPage
{
    public BackupConfigurationPage(ViewModels.BackupConfigurationPageViewModel model)
    {
        InitializeComponent();
        // The elements built from the XAML inherit this context, so their bindings read from the
        // model.
        BindingContext = model;
    }
}
