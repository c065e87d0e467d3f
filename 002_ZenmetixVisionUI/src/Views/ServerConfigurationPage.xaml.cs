using Zenmetix.Vision.UI.ViewModels;

namespace Zenmetix.Vision.UI.Views;

/// <summary>
/// Defines the <see cref="ServerConfigurationPage" />.
/// </summary>
public partial class ServerConfigurationPage :
    ContentPage
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ServerConfigurationPage"/> class.
    /// </summary>
    /// <param name="viewModel">The viewModel<see cref="ServerConfigurationViewModel"/>.</param>
    public ServerConfigurationPage(ServerConfigurationViewModel viewModel)
    {
        // InitializeComponent must run before BindingContext is set, since the compiled bindings
        // target the controls it creates.
        this.InitializeComponent();
        // The view model arrives through the constructor; its type must match the page's
        // x:DataType.
        this.BindingContext = viewModel;
    }
}
