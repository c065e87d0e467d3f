/*
 * Declares a ContentView subclass that adds no members of its own.
 */
using System.Web;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Zenmetix.Vision.UI.Controls.Flyouts;


public class QrScannerFlyout : ContentView
{
}
