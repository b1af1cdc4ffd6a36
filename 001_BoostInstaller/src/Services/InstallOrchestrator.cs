/*
 * Installs the application in a fixed order, reporting percentages through ProgressChanged as it
 * goes. It creates the install directory and unzips the embedded payload into it. Over one admin
 * SQL connection it creates the database, then the login and its users, then the tables. It then
 * writes the settings, key and encrypted credentials, optionally writes the shortcut, and saves
 * the log. Every step reads the same InstallerConfig and writes to the same InstallLogger. An
 * exception at any step ends the run before install.log is written.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using Boost.Installer.Models;
using Microsoft.Data.SqlClient;

namespace Boost.Installer.Services;

/// <summary>
/// Runs the install the wizard's pages collected: extracts the application, creates the Boost
/// database, its SQL login and tables, writes the settings, key and credentials, and creates the
/// desktop shortcut. Any failure throws with a message the user can read; on success install.log is
/// written into the install directory.
/// </summary>
public class InstallOrchestrator
{
    private const string PayloadResourceName = "Boost.Installer.Payload.zip";
    private const string SchemaResourceName = "Boost.Installer.Resources.BoostSchema.sql";
    /// <summary>
    /// Multiline makes ^ and $ match at each line, and \r? lets a CRLF line match, so a line
    /// holding only "GO" (any case, padded with spaces or tabs) splits the script; "GO 5" or a GO
    /// inside a longer line does not.
    /// </summary>
    private static readonly Regex GoLine = new(@"^[ \t]*GO[ \t]*\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

    private readonly InstallerConfig _config;
    private readonly InstallLogger _logger;

    public InstallOrchestrator(InstallerConfig config, InstallLogger logger)
    {
        _config = config;
        _logger = logger;
    }

    public event Action<int>? ProgressChanged;

    public async Task RunAsync()
    {
        var installDir = _config.InstallDirectory;
        // Does nothing when the directory already exists, so installing again over an earlier
        // install goes ahead.
        Directory.CreateDirectory(installDir);
        Report(5);

        // A missing resource gives null, which the ?? turns into a readable error before anything
        // touches SQL Server.
        using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResourceName)
            ?? throw new InvalidOperationException("This installer holds no application files. Rebuild it with the Boost payload."))
        {
            ExtractPayload(payload, installDir);
        }
        Report(25);

        // The connection stays open only for the database steps and is disposed before any
        // settings are written.
        await using (var connection = new SqlConnection(ConnectionTester.BuildAdminConnectionString(
            _config.SqlServerName, _config.UseWindowsAuth, _config.AdminUsername, _config.AdminPassword)))
        {
            _logger.Info($"Connecting to {_config.SqlServerName}...");
            await connection.OpenAsync();
            // The database must exist before users can be created in it or tables built there, so
            // these three calls keep this order.
            await CreateDatabaseAsync(connection);
            Report(40);
            await CreateLoginAndUsersAsync(connection);
            Report(55);
            await CreateSchemaAsync(connection);
            Report(70);
        }

        WriteConfiguration(installDir);
        Report(85);

        if (_config.CreateShortcut)
            CreateShortcut(installDir);

        _logger.Success("Installation complete.");
        Report(100);
        // Reached only when every step above succeeded, so a failed run leaves no install.log.
        _logger.WriteToFile(Path.Combine(installDir, "install.log"));
    }

    /// <summary>Unpacks the application's files (AppSettings.json among them), overwriting an earlier install.</summary>
    public void ExtractPayload(Stream payload, string installDir)
    {
        _logger.Info("Extracting application files...");
        using var archive = new ZipArchive(payload, ZipArchiveMode.Read);
        // overwriteFiles lets a reinstall replace files from an earlier one instead of failing on
        // the first existing file.
        archive.ExtractToDirectory(installDir, overwriteFiles: true);
        _logger.Success($"Extracted {archive.Entries.Count} files.");
    }

    /// <summary>Writes the settings, a new key and the SQL login's credentials, encrypted with it.</summary>
    public void WriteConfiguration(string installDir)
    {
        ConfigWriter.WriteConfig(installDir, _config, _logger);
        // The key is created first because the credentials saved next are encrypted with it.
        var key = InstallerEncryption.GenerateAndSaveKey(installDir, _logger);
        InstallerCredentials.SaveCredentials(_config.BoostLoginName, _config.BoostLoginPassword, key, installDir, _logger);
    }

    private async Task CreateDatabaseAsync(SqlConnection connection)
    {
        _logger.Info($"Creating database {_config.BoostDbName}...");
        // A database name cannot be a parameter of CREATE DATABASE, so the statement is built as
        // text with QUOTENAME bracketing the name; the DB_ID check skips a database that already
        // exists.
        await ExecuteAsync(connection,
            "IF DB_ID(@db) IS NULL BEGIN DECLARE @sql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@db); EXEC (@sql); END",
            ("@db", _config.BoostDbName));
        _logger.Success("Database ready.");
    }

    /// <summary>
    /// The login gets the chosen password (a new one, or the existing login's is changed), owns the
    /// Boost database (the application's migrations run DDL there) and reads the ZENLAVO database.
    /// </summary>
    private async Task CreateLoginAndUsersAsync(SqlConnection connection)
    {
        _logger.Info($"Creating SQL login {_config.BoostLoginName}...");
        // The password becomes a Unicode literal with its quotes doubled: O'x turns into N'O''x'.
        // An existing login keeps its name and only gets the new password.
        await ExecuteAsync(connection,
            "DECLARE @pw nvarchar(max) = N'N''' + REPLACE(@password, N'''', N'''''') + N'''';" +
            "DECLARE @sql nvarchar(max) = CASE WHEN SUSER_ID(@login) IS NULL" +
            " THEN N'CREATE LOGIN ' + QUOTENAME(@login) + N' WITH PASSWORD = ' + @pw" +
            " ELSE N'ALTER LOGIN ' + QUOTENAME(@login) + N' WITH PASSWORD = ' + @pw END;" +
            "EXEC (@sql);",
            ("@login", _config.BoostLoginName), ("@password", _config.BoostLoginPassword));

        // The application database is granted db_owner and the second configured database
        // db_datareader, each through the same helper.
        await AddUserAsync(connection, _config.BoostDbName, "db_owner");
        await AddUserAsync(connection, _config.ZenlavoDbName, "db_datareader");
        _logger.Success("SQL login ready.");
    }

    private async Task AddUserAsync(SqlConnection connection, string database, string role)
    {
        _logger.Detail($"Granting {role} in {database}.");
        // USE applies only inside the dynamic batch, so the connection stays in master.
        // QUOTENAME(@login, '''') gives a quoted literal for USER_ID: login app gives
        // USER_ID('app') and CREATE USER [app] FOR LOGIN [app].
        await ExecuteAsync(connection,
            "DECLARE @sql nvarchar(max) = N'USE ' + QUOTENAME(@db) + N';" +
            " IF USER_ID(' + QUOTENAME(@login, '''') + N') IS NULL CREATE USER ' + QUOTENAME(@login) + N' FOR LOGIN ' + QUOTENAME(@login) + N';" +
            " ALTER ROLE ' + QUOTENAME(@role) + N' ADD MEMBER ' + QUOTENAME(@login) + N';';" +
            "EXEC (@sql);",
            ("@db", database), ("@login", _config.BoostLoginName), ("@role", role));
    }

    private async Task CreateSchemaAsync(SqlConnection connection)
    {
        _logger.Info("Creating Boost tables...");
        // Switching databases makes the script's unqualified names land in the new database; the
        // switch back to master afterwards restores the connection's earlier database.
        connection.ChangeDatabase(_config.BoostDbName);
        foreach (var batch in SchemaBatches())
            await ExecuteAsync(connection, batch);
        connection.ChangeDatabase("master");
        _logger.Success("Tables ready.");
    }

    /// <summary>The embedded schema script, split into batches on its GO lines.</summary>
    public static IReadOnlyList<string> SchemaBatches()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(SchemaResourceName)!;
        using var reader = new StreamReader(stream);
        // Trimming and dropping empty pieces removes the blank batch that a trailing GO or
        // consecutive GO lines leave behind.
        return GoLine.Split(reader.ReadToEnd()).Select(b => b.Trim()).Where(b => b.Length > 0).ToList();
    }

    private static async Task ExecuteAsync(SqlConnection connection, string sql, params (string Name, string Value)[] parameters)
    {
        await using var command = new SqlCommand(sql, connection);
        // AddWithValue infers the SQL type from each value, and every value here is a string.
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>An Internet shortcut to Boost.exe in the chosen folder.</summary>
    private void CreateShortcut(string installDir)
    {
        _logger.Info("Creating shortcut...");
        var exe = Path.Combine(installDir, "Boost.exe");
        Directory.CreateDirectory(_config.ShortcutLocation);
        File.WriteAllText(Path.Combine(_config.ShortcutLocation, "Boost.url"),
            $"[InternetShortcut]\r\nURL={new Uri(exe).AbsoluteUri}\r\nIconFile={exe}\r\nIconIndex=0\r\n");
        _logger.Success("Shortcut created.");
    }

    /// <summary>
    /// With no subscriber the ?. makes the report a no-op.
    /// </summary>
    private void Report(int percent) => ProgressChanged?.Invoke(percent);
}
