/*
 * Numbers visualisation windows and views, with None set to -1.
 */
namespace Zenmetix.Vision.Model.Constants;

public enum VisualisationWindowIdentifier
{
    None = -1,
    Main = 0,
    View2 = 1,
    View3 = 2,
    MainWindow = 3,
    SubWindow1 = 4,
    SubWindow2 = 5,
    SubWindow3 = 6
}
