using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Color = Microsoft.Maui.Graphics.Color;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace Zenmetix.Vision.UI.Controls.Flyouts;

public partial class CustomFlyout : Grid
{
}
