/*
 * Mopups popup page; InitializeComponent builds its content from the XAML.
 */
using Microsoft.Maui.Graphics;
using Mopups.Pages;

namespace Zenmetix.Vision.UI.Controls;

public partial class LoadingIndicatorPopup : PopupPage
{
    public LoadingIndicatorPopup()
	{
		InitializeComponent();
	}
}
