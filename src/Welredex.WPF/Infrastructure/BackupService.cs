/*
 * Backs up and restores the program's database, which the constructor's flag makes either a SQLite
 * file or a PostgreSQL database. A SQLite backup copies the live database into a new file through
 * SQLite's online backup API. PostgreSQL backup and restore run pg_dump and pg_restore as child
 * processes through RunPostgresTool, which takes host, port, user and database from the connection
 * string. A restore overwrites the live database, starts a new instance of the same executable and
 * then shuts this one down.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Data.Sqlite;
using Npgsql;
using Welredex.Application.Services;

namespace Welredex.WPF.Infrastructure;

public class BackupService
{
    private readonly SettingsService _settingsService;
    private readonly string _databasePath;
    private readonly bool _usePostgres;
    private readonly string _connectionString;

    public BackupService(SettingsService settingsService, string databasePath, bool usePostgres, string connectionString)
    {
        _settingsService = settingsService;
        _databasePath = databasePath;
        _usePostgres = usePostgres;
        _connectionString = connectionString;
    }

    /// <summary>Copies the database to a dated file in the BackupPath setting (the data folder when empty):
    /// the SQLite file as .db, a PostgreSQL database as a pg_dump archive (.dump).</summary>
    public async Task PerformBackupAsync()
    {
        var folder = await _settingsService.GetSettingAsync("BackupPath", "");
        if (string.IsNullOrWhiteSpace(folder)) folder = SettingsService.DataFolder;
        Directory.CreateDirectory(folder);

        // The name carries the local date and time down to the second, so two backups started
        // within the same second get the same name.
        var target = Path.Combine(folder, $"Welredex_Backup_{DateTime.Now:yyyyMMdd_HHmmss}.{(_usePostgres ? "dump" : "db")}");
        if (_usePostgres)
        {
            await Task.Run(() => RunPostgresTool("pg_dump", "--format=custom", $"--file={target}"));
            return;
        }

        if (!File.Exists(_databasePath)) throw new FileNotFoundException($"ملف قاعدة البيانات غير موجود: {_databasePath}");
        await Task.Run(() =>
        {
            using var source = new SqliteConnection($"Data Source={_databasePath}");
            // Pooling=False makes disposing the destination connection really close the file, so
            // the finished backup is not left open by an idle pooled connection.
            using var destination = new SqliteConnection($"Data Source={target};Pooling=False");
            source.Open();
            destination.Open();
            // BackupDatabase copies pages through the open source connection, which gives a
            // consistent copy even while other connections of the program use the database, unlike
            // a plain file copy.
            source.BackupDatabase(destination);
        });
    }

    /// <summary>Puts the chosen backup in the database's place and starts the program again.</summary>
    public void RestoreBackup(string backupFile)
    {
        if (_usePostgres)
        {
            // Idle pooled connections would stay attached to the database while pg_restore drops
            // and recreates its objects, so they are closed first.
            NpgsqlConnection.ClearAllPools();
            // --clean drops each object before recreating it from the archive, and --if-exists
            // keeps objects that the current database lacks from causing errors.
            RunPostgresTool("pg_restore", "--clean", "--if-exists", backupFile);
        }
        else
        {
            // Idle pooled connections keep the SQLite file open, so they are closed before
            // File.Copy replaces it.
            SqliteConnection.ClearAllPools();
            File.Copy(backupFile, _databasePath, overwrite: true);
        }
        // The new instance opens the restored database; only after it has been started does the
        // current one shut down.
        Process.Start(Environment.ProcessPath!);
        System.Windows.Application.Current.Shutdown();
    }

    // Runs pg_dump or pg_restore (from the PATH) on the database of the connection string; the password goes in PGPASSWORD.
    private void RunPostgresTool(string tool, params string[] arguments)
    {
        var connection = new NpgsqlConnectionStringBuilder(_connectionString);
        var start = new ProcessStartInfo(tool) { UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true };
        // A connection string part that is empty gives an argument ending in '=', and that
        // argument is dropped so the tool applies its own default for it.
        foreach (var argument in new[] { $"--host={connection.Host}", $"--port={connection.Port}", $"--username={connection.Username}", $"--dbname={connection.Database}" }
                     .Where(a => !a.EndsWith('=')).Concat(arguments))
            start.ArgumentList.Add(argument);
        // pg_dump and pg_restore have no password argument, so the password reaches them through
        // PGPASSWORD in the child's environment.
        if (connection.Password != null) start.Environment["PGPASSWORD"] = connection.Password;

        using var process = Process.Start(start)!;
        // Standard error is read to its end before WaitForExit, because waiting first could stall
        // once the tool fills the pipe with messages.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A non-zero exit code becomes an exception whose message carries the tool's name and
        // everything it wrote to standard error.
        if (process.ExitCode != 0) throw new Exception($"فشل {tool}: {error}");
    }
}
