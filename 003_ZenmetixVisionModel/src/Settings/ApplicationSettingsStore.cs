/*
 * Persists ApplicationSettings as one JSON string under the ApplicationSettings key in MAUI
 * Preferences. Every public call goes through a single static lock that all instances share.
 */
using System;
using System.Threading;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using Zenmetix.Vision.Model.Models;

namespace Zenmetix.Vision.Model.Settings
{
  public class ApplicationSettingsStore : ISettingsStore
  {
    private static readonly Lock SettingsLock = new();

    public ApplicationSettings Get()
    {
      using var _ = SettingsLock.EnterScope();
      return Read();
    }

    public void Save(ApplicationSettings settings)
    {
      using var _ = SettingsLock.EnterScope();
      Write(settings);
    }

    /// <summary>
    /// Read, change and write happen inside one lock scope, so two concurrent Update calls cannot
    /// overwrite each other's changes; the callback runs while the lock is held.
    /// </summary>
    public void Update(Action<ApplicationSettings> change)
    {
      using var _ = SettingsLock.EnterScope();
      var settings = Read();
      change(settings);
      Write(settings);
    }

    private static ApplicationSettings Read()
    {
      var serialized = Preferences.Default.Get("ApplicationSettings", string.Empty);
      // A missing key yields string.Empty and fresh default settings, and JSON that deserializes
      // to null also falls back to defaults.
      if (serialized == string.Empty)
      {
        return new ApplicationSettings();
      }

      return JsonConvert.DeserializeObject<ApplicationSettings>(serialized) ?? new ApplicationSettings();
    }

    private static void Write(ApplicationSettings settings)
    {
      var serialized = JsonConvert.SerializeObject(settings);
      Preferences.Default.Set("ApplicationSettings", serialized);
    }
  }
}
