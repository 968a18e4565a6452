/*
 * Typed key-value settings store with a presence check.
 */
namespace Fenvaza.Bruker.Services.SettingsService
{
    public interface ISettingsService
    {
        bool HasValue(string key);

        T GetValue<T>(string key);

        void SetValue<T>(string key, T value);
    }
}
