using System.IO;
namespace Boost.Installer.Services;

public static class InstallerCredentials
{
    private const string CredentialsFileName = "sqlauth.enc";
    private const char Delimiter = '|';

    /// <summary>
    /// Stores the SQL login credentials in an encrypted file.
    /// </summary>
    public static void SaveCredentials(string username, string password, byte[] encryptionKey, string targetDirectory, InstallLogger logger)
    {
        logger.Info("Storing SQL credentials...");
        // The payload is "username|password". A reader that splits on the first '|' only works if
        // the username contains no '|'; the password may contain one.
        var payload = username + Delimiter + password;
        var encrypted = InstallerEncryption.Encrypt(payload, encryptionKey);
        var filePath = Path.Combine(targetDirectory, CredentialsFileName);
        // A file left Hidden by an earlier install refuses to be overwritten until its attributes
        // are cleared.
        if (File.Exists(filePath)) File.SetAttributes(filePath, FileAttributes.Normal);
        File.WriteAllBytes(filePath, encrypted);

        // Hiding the file is best effort; if it fails, the install goes on.
        try { File.SetAttributes(filePath, FileAttributes.Hidden); } catch { }
        logger.Success("Credentials encrypted and saved.");
    }
}
