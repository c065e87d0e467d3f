namespace Zenmetix.Vision.WinUI;

/// <summary>
/// The WinUI start of the Windows build: creates the MAUI app through MauiProgram.
/// </summary>
public partial class App : MauiWinUIApplication
{
    public App()
    {
        InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
