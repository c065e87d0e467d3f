/*
 * Contract for a store of configuration profiles that tracks one current profile and one
 * auto-start profile and raises property-change notifications; adding, updating and removing
 * profiles is asynchronous.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Zenmetix.Vision.Model.Models;

namespace Zenmetix.Vision.Model.Configuration;

public interface IConfigurationProfileProvider : INotifyPropertyChanged
{
    /// <summary>
    /// An ObservableCollection, so bound views see profiles as they are added or removed.
    /// </summary>
    ObservableCollection<ConfigurationProfile> Profiles { get; }

    int AutoStartProfileId { get; }

    ConfigurationProfile GetProfile(int id);

    Task UpdateProfileAsync(ConfigurationProfile profile);

    void RegisterCurrentProfile(int id);

    ConfigurationProfile GetCurrent();

    ConfigurationProfile GetAutoStartProfile();

    void SetAutoStartProfile(ConfigurationProfile profile, bool enabled);

    Task RegisterNewProfileAsync(ConfigurationProfile profile);

    Task RemoveProfileAsync(ConfigurationProfile configurationProfile);
}
