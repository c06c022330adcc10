using System.Text.Json;

namespace Welredex.Application.Services;

/// <summary>
/// The program's settings, kept in a JSON file so that they can be read before any database is opened.
/// </summary>
public class SettingsService
{
    private static readonly SemaphoreSlim _fileLock = new(1, 1);
    private readonly string _filePath;

    public SettingsService(string filePath)
    {
        _filePath = filePath;
    }

    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welredex");

    public async Task<string> GetSettingAsync(string key, string defaultValue)
    {
        await _fileLock.WaitAsync().ConfigureAwait(false);
        try
        {
            return (await ReadAsync().ConfigureAwait(false)).TryGetValue(key, out var value) ? value : defaultValue;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public async Task SetSettingAsync(string key, string value)
    {
        await _fileLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var settings = await ReadAsync().ConfigureAwait(false);
            settings[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath))!);
            await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(settings)).ConfigureAwait(false);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    private async Task<Dictionary<string, string>> ReadAsync()
    {
        if (!File.Exists(_filePath)) return new Dictionary<string, string>();
        var json = await File.ReadAllTextAsync(_filePath).ConfigureAwait(false);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
    }
}
