using System.Diagnostics;
using System.IO;
using Microsoft.Data.Sqlite;
using Welredex.Application.Services;

namespace Welredex.WPF.Infrastructure;

public class BackupService
{
    private readonly SettingsService _settingsService;
    private readonly string _databasePath;

    public BackupService(SettingsService settingsService, string databasePath)
    {
        _settingsService = settingsService;
        _databasePath = databasePath;
    }

    /// <summary>Copies the SQLite database to a dated .db file in the BackupPath setting (the data folder when empty).</summary>
    public async Task PerformBackupAsync()
    {
        var folder = await _settingsService.GetSettingAsync("BackupPath", "");
        if (string.IsNullOrWhiteSpace(folder)) folder = SettingsService.DataFolder;
        Directory.CreateDirectory(folder);

        var target = Path.Combine(folder, $"Welredex_Backup_{DateTime.Now:yyyyMMdd_HHmmss}.db");
        await Task.Run(() =>
        {
            using var source = new SqliteConnection($"Data Source={_databasePath}");
            using var destination = new SqliteConnection($"Data Source={target};Pooling=False");
            source.Open();
            destination.Open();
            source.BackupDatabase(destination);
        });
    }

    /// <summary>Puts the chosen backup in the database's place and starts the program again.</summary>
    public void RestoreBackup(string backupFile)
    {
        SqliteConnection.ClearAllPools();
        File.Copy(backupFile, _databasePath, overwrite: true);
        Process.Start(Environment.ProcessPath!);
        System.Windows.Application.Current.Shutdown();
    }
}
