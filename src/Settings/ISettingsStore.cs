/*
 * A two-method contract that loads and saves the app settings object.
 */
namespace FastOCR.Settings;

public interface ISettingsStore
{
    AppSettings Load();
    void Save(AppSettings settings);
}
