/*
 * Checks the model layer without any UI: profile storage, the auto-start setting, application
 * settings and translations. Each test builds its own SqliteDataContext, ApplicationSettingsStore
 * and provider. A later, separate instance then reads the data back, so each assertion rests on
 * stored data and not on an object in memory. The constructor runs TestPlatform.EnsureInstalled
 * before every test, because xUnit creates a new instance of the class for each one.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Localization;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Persistence;
using Zenmetix.Vision.Model.Settings;

namespace Zenmetix.Vision.Tests;

public class ModelStorageTests
{
    public ModelStorageTests() => TestPlatform.EnsureInstalled();

    /// <summary>
    /// A new provider is built on each call, so a second call loads profiles from storage and does
    /// not see the first provider's list.
    /// </summary>
    private static ConfigurationProfileProvider NewProvider() =>
        new(new SqliteDataContext(), new ApplicationSettingsStore(), new MessageHub(),
            NullLogger<ConfigurationProfileProvider>.Instance);

    [Fact]
    public async Task StoredProfileIsLoadedByANewProvider()
    {
        // The full Guid keeps this name unique among profiles left in storage by other tests and
        // earlier runs.
        var name = "Stored " + Guid.NewGuid().ToString("N");
        var profile = ConfigurationProfile.New(name);
        // The host is stored with surrounding spaces, and the loaded profile is expected to have
        // them trimmed to "line1.local".
        profile.MainServerHost = " line1.local ";
        profile.MainServerPort = 8080;
        await NewProvider().RegisterNewProfileAsync(profile);

        var loaded = Assert.Single(NewProvider().Profiles, p => p.Name == name);
        Assert.Equal("line1.local", loaded.MainServerHost);
        Assert.Equal(8080, loaded.MainServerPort);
        // A profile stored without a login timeout gets the default one on load.
        Assert.Equal(60, loaded.MainServerLoginTimeout);
    }

    [Fact]
    public async Task RemovingTheAutoStartProfileClearsTheSetting()
    {
        var store = new ApplicationSettingsStore();
        var provider = NewProvider();
        var profile = ConfigurationProfile.New("AutoStart " + Guid.NewGuid().ToString("N"));
        await provider.RegisterNewProfileAsync(profile);
        provider.SetAutoStartProfile(profile, true);
        // The auto-start id is read through the store created above rather than through the
        // provider's own store, so it must have been written to storage.
        Assert.Equal(profile.Id, store.Get().AutoStartConfigurationProfileId);
        Assert.Same(profile, provider.GetAutoStartProfile());

        await provider.RemoveProfileAsync(profile);

        // After the auto-start profile is removed, the setting reads 0, meaning no profile is set
        // to start.
        Assert.Equal(0, store.Get().AutoStartConfigurationProfileId);
        Assert.DoesNotContain(NewProvider().Profiles, p => p.Id == profile.Id);
    }

    [Fact]
    public void SavedSettingsComeBack()
    {
        var store = new ApplicationSettingsStore();
        var settings = store.Get();
        settings.PrimaryColor = "#123456";
        // DesktopAutoFullScreen is a dictionary, so the check covers an entry added under a key as
        // well as a plain string setting.
        settings.DesktopAutoFullScreen[4711] = true;
        store.Save(settings);

        var loaded = new ApplicationSettingsStore().Get();
        Assert.Equal("#123456", loaded.PrimaryColor);
        Assert.True(loaded.DesktopAutoFullScreen[4711]);
    }

    [Fact]
    public void TranslationProviderReturnsStoredTextOrTheKey()
    {
        var provider = new TranslationProvider();

        Assert.Equal("Cancel", provider.GetValue("Cancel"));
        // Extra arguments are filled into the stored text, and a key with no stored text comes
        // back unchanged.
        Assert.Equal("General error: boom", provider.GetValue("GeneralError", "boom"));
        Assert.Equal("NoSuchKey", provider.GetValue("NoSuchKey"));
    }
}
