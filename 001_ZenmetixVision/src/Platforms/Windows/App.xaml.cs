namespace Zenmetix.Vision.WinUI;

/// <summary>
/// The WinUI start of the Windows build: creates the MAUI app through MauiProgram and hands a link
/// the app is opened with (its first command-line argument) to the app as an app link.
/// </summary>
public partial class App : MauiWinUIApplication
{
    public App()
    {
        InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        base.OnLaunched(args);

        var commandLine = Environment.GetCommandLineArgs();
        if (commandLine.Length > 1 && Uri.TryCreate(commandLine[1], UriKind.Absolute, out var link))
            ((Microsoft.Maui.Controls.Application)Application).SendOnAppLinkRequestReceived(link);
    }
}
