/*
 * Reads and saves application settings; Update applies a change action to them.
 */
using System;
using Zenmetix.Vision.Model.Models;

namespace Zenmetix.Vision.Model.Settings;

public interface ISettingsStore
{
    ApplicationSettings Get();

    void Save(ApplicationSettings settings);

    void Update(Action<ApplicationSettings> change);
}
