using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Mopups.Services;
using Zenmetix.Vision.UI.Controls;
using Zenmetix.Vision.UI.Controls.Flyouts;
using Zenmetix.Vision.UI.ViewModels;

namespace Zenmetix.Vision.UI.Views;

public partial class BarcodeReaderPage
{
}
