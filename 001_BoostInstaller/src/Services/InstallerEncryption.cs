/*
 * Creates a 256-bit AES key, saves it as a hidden system file named boost.key, and returns it.
 * Encrypt uses that key with a new random IV on each call and returns the IV followed by the
 * ciphertext, so decryption has to read the IV from the start of the output. InstallerCredentials
 * relies on this to write the credentials file.
 */
using System.IO;
using System.Security.Cryptography;

namespace Boost.Installer.Services;

public static class InstallerEncryption
{
    private const string KeyFileName = "boost.key";

    public static byte[] GenerateAndSaveKey(string targetDirectory, InstallLogger logger)
    {
        logger.Info("Generating encryption key...");
        using var aes = Aes.Create();
        aes.KeySize = 256;
        aes.GenerateKey();

        var keyPath = Path.Combine(targetDirectory, KeyFileName);
        // A key left Hidden and System by an earlier install refuses to be overwritten until its
        // attributes are cleared.
        if (File.Exists(keyPath)) File.SetAttributes(keyPath, FileAttributes.Normal);
        File.WriteAllBytes(keyPath, aes.Key);

        // If setting the attributes fails, the error is ignored and the key file stays visible.
        try { File.SetAttributes(keyPath, FileAttributes.Hidden | FileAttributes.System); } catch { }

        logger.Success("Encryption key saved.");
        return aes.Key;
    }

    public static byte[] Encrypt(string data, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        // A new IV per call means the same text encrypts to different bytes each time.
        aes.GenerateIV();

        using var ms = new MemoryStream();
        // Write IV first
        ms.Write(aes.IV, 0, aes.IV.Length);

        // The writer chain must be disposed before ms.ToArray, because disposal flushes the final
        // padded block into the stream.
        using (var encryptor = aes.CreateEncryptor())
        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
        using (var sw = new StreamWriter(cs))
        {
            sw.Write(data);
        }

        return ms.ToArray();
    }
}
