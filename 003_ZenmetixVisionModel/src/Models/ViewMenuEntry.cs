/*
 * Builds a menu entry for one visualisation window. The constructor sets Caption to the enum
 * member's name, applies both flags through their setters and picks ViewName from a fixed table.
 */
using Zenmetix.Vision.Model.Constants;

namespace Zenmetix.Vision.Model.Models;

/// <summary>
/// Menu item for one visualisation window. CanClose is recalculated by UpdateCanClose whenever
/// IsEnabled or IsMain is set.
/// </summary>
public class ViewMenuEntry
{
    public VisualisationWindowIdentifier Identifier { get; }
    /// <summary>
    /// The field keyword stores into the property's own backing field before UpdateCanClose runs.
    /// For example, IsEnabled true with IsMain false gives CanClose true, and setting IsMain to
    /// true afterwards turns it false.
    /// </summary>
    public bool IsEnabled { get; set { field = value; UpdateCanClose(); } }
    public bool CanClose { get; private set; }
    public bool IsActive { get; set; }
    public bool IsMain { get; set { field = value; UpdateCanClose(); } }
    public bool HasCaption { get; private set; }
    public string ViewName { get; set; } = string.Empty;
    public string Caption { get; set; } = string.Empty;

    public ViewMenuEntry(VisualisationWindowIdentifier identifier, bool isEnabled = false, bool isMain = false)
    {
        Identifier = identifier;
        Caption = Identifier.ToString();
        // Each setter recomputes CanClose from both flags, so the order of these two assignments
        // does not change the result.
        IsEnabled = isEnabled;
        IsMain = isMain;
        SetName(identifier);
    }

    private void UpdateCanClose()
    {
        CanClose = IsEnabled && !IsMain;
    }

    /// <summary>
    /// The numbering differs from the enum names: MainWindow is "Window 1" and SubWindow1 is
    /// "Window 2". None, or any other unlisted identifier, leaves ViewName empty.
    /// </summary>
    private void SetName(VisualisationWindowIdentifier identifier)
    {
        switch (identifier)
        {
            case VisualisationWindowIdentifier.Main:
                ViewName = "Main";
                break;
            case VisualisationWindowIdentifier.View2:
                ViewName = "View 2";
                break;
            case VisualisationWindowIdentifier.View3:
                ViewName = "View 3";
                break;
            case VisualisationWindowIdentifier.MainWindow:
                ViewName = "Window 1";
                break;
            case VisualisationWindowIdentifier.SubWindow1:
                ViewName = "Window 2";
                break;
            case VisualisationWindowIdentifier.SubWindow2:
                ViewName = "Window 3";
                break;
            case VisualisationWindowIdentifier.SubWindow3:
                ViewName = "Window 4";
                break;
        }
    }
}
