/*
 * Observable entry for one visualisation window. The [ObservableProperty] partial properties get
 * their notifying bodies from CommunityToolkit.Mvvm, Source notifies through a hand-written
 * SetProperty, and the constructors set Identifier and derive Name from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Zenmetix.Vision.Model.Constants;

namespace Zenmetix.Vision.Model.Models;

public partial class VisualisationViewEntry : ObservableObject
{
    /// <summary>
    /// The None default never survives construction, because both constructors assign Identifier.
    /// </summary>
    [ObservableProperty]
    public partial VisualisationWindowIdentifier Identifier { get; set; } = VisualisationWindowIdentifier.None;
    
    [ObservableProperty]
    public partial bool IsEnabled { get; set; }

    public string Source
    {
        get => _source;
        set => SetProperty(ref _source, value);
    }
    
    [ObservableProperty]
    public partial bool IsVisible { get; set; }
    
    [ObservableProperty]
    public partial string Name { get; set; } = string.Empty;
    /// <summary>
    /// PreviewImage has no initialiser, so it stays null until something assigns it.
    /// </summary>
    [ObservableProperty]
    public partial ImageSource PreviewImage { get; set; }

    private string _source = string.Empty;
    
    public VisualisationViewEntry(VisualisationWindowIdentifier identifier)
    {
        Identifier = identifier;
        ParseIdentifierToName(identifier);
    }

    /// <summary>
    /// Chains to the one-argument constructor, so Name is already set before IsEnabled is assigned.
    /// </summary>
    public VisualisationViewEntry(VisualisationWindowIdentifier identifier, bool isEnabled) : this(identifier)
    {
        IsEnabled = isEnabled;
    }

    /// <summary>
    /// Uses the same table as ViewMenuEntry.SetName. None, or any other unlisted identifier, leaves
    /// Name as the empty string.
    /// </summary>
    private void ParseIdentifierToName(VisualisationWindowIdentifier identifier)
    {
        switch (identifier)
        {
            case VisualisationWindowIdentifier.Main:
                Name = "Main";
                break;
            case VisualisationWindowIdentifier.View2:
                Name = "View 2";
                break;
            case VisualisationWindowIdentifier.View3:
                Name = "View 3";
                break;
            case VisualisationWindowIdentifier.MainWindow:
                Name = "Window 1";
                break;
            case VisualisationWindowIdentifier.SubWindow1:
                Name = "Window 2";
                break;
            case VisualisationWindowIdentifier.SubWindow2:
                Name = "Window 3";
                break;
            case VisualisationWindowIdentifier.SubWindow3:
                Name = "Window 4";
                break;
        }
    }
}
