/*
 * The installer helpers write a key and encrypted SQL credentials into a per-test SharedRoot, and
 * the application reads them back through static managers that take no path. The tests check that
 * a mismatched key reads as no credentials, that an application save overrides the installer's
 * pair, and that connection strings are filled from configuration plus the stored credentials.
 */
using System.Security.Cryptography;
using Boost.App.Core.Data;
using Boost.App.Core.Services;
using Boost.Installer.Services;
using Microsoft.Extensions.Configuration;

namespace Boost.Tests.App;

public class CredentialsTests
{
    [Fact]
    public void WrongKey_FailsToDecrypt_AndReadsAsNoCredentials()
    {
        using var shared = new SharedRoot();
        var logger = new InstallLogger();
        var key = InstallerEncryption.GenerateAndSaveKey(shared.Path, logger);
        var encrypted = InstallerEncryption.Encrypt("user|pw", key);
        Assert.Equal("user|pw", EncryptionManager.Decrypt(encrypted, key));
        // A different random 32-byte key must make decryption throw a cryptographic exception.
        Assert.ThrowsAny<CryptographicException>(() => EncryptionManager.Decrypt(encrypted, RandomNumberGenerator.GetBytes(32)));

        // These credentials are encrypted with a key other than the one saved on disk, so reading
        // them gives null instead of throwing.
        InstallerCredentials.SaveCredentials("user", "pw", RandomNumberGenerator.GetBytes(32), shared.Path, logger);
        Assert.Null(SqlCredentialManager.GetCredentials());
    }

    [Fact]
    public void ApplicationSavedCredentials_ReplaceTheInstallers()
    {
        using var shared = new SharedRoot();
        var logger = new InstallLogger();
        var key = InstallerEncryption.GenerateAndSaveKey(shared.Path, logger);
        InstallerCredentials.SaveCredentials("old", "old", key, shared.Path, logger);

        // The application's save overwrites the installer's earlier pair, so the read returns the
        // new password.
        SqlCredentialManager.SaveCredentials("new", "secret");
        Assert.Equal("secret", SqlCredentialManager.GetCredentials().Password);
    }

    [Fact]
    public void ConnectionStringProvider_FillsThePlaceholders()
    {
        using var shared = new SharedRoot();
        var logger = new InstallLogger();
        InstallerCredentials.SaveCredentials("BOOST_X", "pw1", InstallerEncryption.GenerateAndSaveKey(shared.Path, logger), shared.Path, logger);
        // The braced placeholders are filled from the BoostConfig values and the stored user and
        // password.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:Boost_Entities"] = "Data Source={ServerName};Initial Catalog={BoostDb};User ID={SQL_USER};Password={SQL_PW}",
            ["BoostConfig:ServerName"] = "SQL01",
            ["BoostConfig:BoostDb"] = "Boost_Prod",
            ["BoostConfig:ZenlavoDb"] = "ZENLAVO",
        }).Build();

        // A Connection Timeout of 30 is appended after the template's own parts.
        Assert.Equal("Data Source=SQL01;Initial Catalog=Boost_Prod;User ID=BOOST_X;Password=pw1;Connection Timeout=30",
            ConnectionStringProvider.GetBoostConnectionString(configuration, refreshCredentials: true));
        // The second connection string uses the other configured catalog with the same server.
        Assert.StartsWith("Data Source=SQL01;Initial Catalog=ZENLAVO;",
            ConnectionStringProvider.GetZenlavoConnectionString(configuration, refreshCredentials: true));

        // Without the encrypted credentials file, a refreshed lookup throws
        // SqlCredentialsException.
        File.Delete(Path.Combine(shared.Path, "sqlauth.enc"));
        Assert.Throws<ConnectionStringProvider.SqlCredentialsException>(
            () => ConnectionStringProvider.GetBoostConnectionString(configuration, refreshCredentials: true));
    }
}
