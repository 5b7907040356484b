/*
 * Loads and saves window settings as indented JSON in a tallatro folder under the user's local
 * application data. Both directions call Normalize on the settings, and every failure is absorbed:
 * loading returns fresh defaults, and saving does nothing.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using tallatro.Models;

namespace tallatro.Services;

public sealed class WindowSettingsService
{
    private readonly string _settingsPath;

    public WindowSettingsService()
    {
        // Speichere im Benutzerprofil %LOCALAPPDATA%\tallatro\window_settings.json
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The path is fixed at construction; the folder itself may not exist until the first save.
        _settingsPath = Path.Combine(userProfile, "tallatro", "window_settings.json");
    }

    public async Task<WindowSettings> LoadAsync()
    {
        // A missing file yields defaults without touching the file system further.
        if (!File.Exists(_settingsPath))
            return new WindowSettings();

        try
        {
            var json = await File.ReadAllTextAsync(_settingsPath);
            // A file holding the JSON literal null deserializes to null, which the next step
            // replaces with defaults.
            var settings = JsonSerializer.Deserialize<WindowSettings>(json);
            if (settings == null)
            {
                settings = new WindowSettings();
            }

            settings.Normalize();
            return settings;
        }
        catch
        {
            // Unreadable or malformed files give defaults instead of throwing to the caller.
            return new WindowSettings();
        }
    }

    public async Task SaveAsync(WindowSettings settings)
    {
        try
        {
            // Normalize changes the caller's object, so the caller keeps the adjusted values even
            // when writing then fails.
            settings.Normalize();
            var dir = Path.GetDirectoryName(_settingsPath);
            // The tallatro folder may not exist yet on first save.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(settings, options);
            await File.WriteAllTextAsync(_settingsPath, json);
        }
        catch
        {
            // ignore save errors
        }
    }
}
