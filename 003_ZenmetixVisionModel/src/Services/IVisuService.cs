/*
 * Central visualisation state, with BYOD and goodbye modes and view-port size raising
 * property-change notifications, plus operations to select, reload or unload the profile, log in,
 * handle SSL errors and reset BYOD profiles.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Zenmetix.Vision.Model.Models;

namespace Zenmetix.Vision.Model.Services;

public interface IVisuService : INotifyPropertyChanged
{
    bool IsByodMode { get; set; }

    bool IsGoodByeMode { get; set; }

    int ViewPortWidth { get; set; }

    int ViewPortHeight { get; set; }
    
    Task SetSelectedConfigurationProfile(ConfigurationProfile configurationProfile);

    Task ReloadCurrentConfigurationProfile();

    Task UnloadCurrentConfigurationProfile();

    Task OnSslError();

    Task<LoginResult> PerformLoginAsync();

    Task ResetByodMode();

    Task DeleteByodProfiles();

    void ReloadViews();
}
