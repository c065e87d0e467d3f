using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Mopups.Services;
using Zenmetix.Vision.UI.Controls;
using Zenmetix.Vision.UI.Controls.Dialogs;
using Zenmetix.Vision.UI.Controls.Flyouts;
using Zenmetix.Vision.UI.Models;
using Zenmetix.Vision.UI.ViewModels;
using UITexts = Zenmetix.Vision.UI.Localization.Texts;
using static Zenmetix.Vision.UI.Controls.GlassMorphismCameraScannerView;

namespace Zenmetix.Vision.UI.Views;

public partial class BarcodeReaderPage
{
}
