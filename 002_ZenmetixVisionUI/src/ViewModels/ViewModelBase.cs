/*
 * Adds validation support and an IsMobilePlatform flag, which is true on every platform except
 * WinUI.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Devices;

namespace Zenmetix.Vision.UI.ViewModels;

public abstract class ViewModelBase : ObservableValidator
{
    public bool IsMobilePlatform { get; private set; } = DeviceInfo.Current.Platform != DevicePlatform.WinUI;
}
