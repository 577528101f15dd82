/*
 * Loads and saves AppSettings as indented JSON in settings.json under local application data.
 */
using System.Text.Json;
using MediaDuplicateFinder.Models;

namespace MediaDuplicateFinder.Services;

public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _settingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MediaDuplicateFinder",
        "settings.json");

    public AppSettings Load()
    {
        try
        {
            // A missing file, a JSON null or any read or parse error all give defaults, and errors
            // are logged only as warnings.
            if (!File.Exists(_settingsPath)) return new AppSettings();
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingsPath), JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            AppLogger.Warning("Не удалось прочитать настройки, используются значения по умолчанию.", ex);
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        // The folder is created here because Load never creates it; write errors are not caught
        // and reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        File.WriteAllText(_settingsPath, JsonSerializer.Serialize(settings, JsonOptions));
    }
}
