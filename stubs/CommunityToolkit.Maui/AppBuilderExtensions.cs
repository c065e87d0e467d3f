// Stand-in for the CommunityToolkit.Maui library: the app-builder hook MauiProgram calls.
namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    /// <summary>
    /// The members of this stand-in (behavior, converters) need no services or handlers,
    /// so there is nothing to register; the builder is returned for chaining.
    /// </summary>
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        return builder;
    }
}
