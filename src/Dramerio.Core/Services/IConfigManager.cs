/*
 * Typed key-value settings with defaults and explicit asynchronous load and save.
 */
namespace Dramerio.Core.Services;

public interface IConfigManager
{
    T GetSetting<T>(string key, T defaultValue = default!);
    void SetSetting<T>(string key, T value);
    Task SaveAsync();
    Task LoadAsync();
}
