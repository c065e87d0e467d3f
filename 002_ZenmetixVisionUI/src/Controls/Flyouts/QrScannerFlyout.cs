using System.Web;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Zenmetix.Vision.UI.Models;
using UITexts = Zenmetix.Vision.UI.Localization.Texts;

namespace Zenmetix.Vision.UI.Controls.Flyouts;


/// <summary>
/// Empty here; nothing is declared for this flyout in this file.
/// </summary>
public class QrScannerFlyout : ContentView
{
}
