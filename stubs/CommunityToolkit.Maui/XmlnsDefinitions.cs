// Stand-in for the CommunityToolkit.Maui library: maps the toolkit XAML namespace
// (xmlns:toolkit="http://schemas.microsoft.com/dotnet/2022/maui/toolkit") to this assembly's
// namespaces, so <toolkit:EventToCommandBehavior> and <toolkit:InvertedBoolConverter> resolve.
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Behaviors")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]
