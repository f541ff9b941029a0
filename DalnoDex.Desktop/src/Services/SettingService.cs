/*
 * Holds the loaded AppSettings and writes changes through the repository. Only SetProperty
 * publishes SettingsChangedEvent. Update saves the modifier's result directly, while both property
 * setters reload Current from the repository after writing.
 */
using System;
using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Helpers;

namespace DalnoDex.Desktop.Services;

public class SettingService
{
    private readonly IConfigRepository _repo;
    private readonly EventBus _eventBus;
    private AppSettings _current;

    public SettingService(IConfigRepository repo, EventBus eventBus)
    {
        _repo = repo;
        _eventBus = eventBus;
        _current = repo.Load();
    }

    public AppSettings Current => _current;

    public void Update(Func<AppSettings, AppSettings> modifier)
    {
        // Whatever instance the modifier returns becomes Current and is saved. No change event is
        // published.
        _current = modifier(_current);
        _repo.Save(_current);
    }

    public void SetProperty(string key, string value)
    {
        _repo.SetProperty(key, value);
        _current = _repo.Load();
        _eventBus.Publish(new SettingsChangedEvent(key, value));
    }

    public string GetProperty(string key) => _repo.GetProperty(key);

    public void SetProperties(System.Collections.Generic.IDictionary<string, string> properties)
    {
        _repo.SetProperties(properties);
        _current = _repo.Load();
    }
}
