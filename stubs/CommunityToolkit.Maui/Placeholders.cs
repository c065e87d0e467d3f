// Stand-in for the CommunityToolkit.Maui library: the app only has `using CommunityToolkit.Maui.Alerts;`
// and `using CommunityToolkit.Maui.Views;` and uses no member of either. A namespace exists in an
// assembly only through a type in it, so each gets one internal placeholder type (invisible to the app).
namespace CommunityToolkit.Maui.Alerts
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace CommunityToolkit.Maui.Views
{
    internal static class NamespacePlaceholder
    {
    }
}
