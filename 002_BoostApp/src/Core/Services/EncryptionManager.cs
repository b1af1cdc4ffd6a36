using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Boost.App.Core.Services
{
    /// <summary>
    /// The AES key the installer wrote to <c>boost.key</c> in the shared directory (32 raw bytes), and
    /// the installer's format for data encrypted with it: a 16-byte IV, then the AES-CBC/PKCS7
    /// ciphertext of the UTF-8 text.
    /// </summary>
    public static class EncryptionManager
    {
        private const string KeyFileName = "boost.key";
        private const int IvLength = 16;

        public static byte[] GetEncryptionKey() => File.ReadAllBytes(SharedDirectoryProvider.GetSharedFilePath(KeyFileName));

        public static Task<byte[]> GetEncryptionKeyAsync() => File.ReadAllBytesAsync(SharedDirectoryProvider.GetSharedFilePath(KeyFileName));

        public static byte[] Encrypt(string data, byte[] key)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            aes.GenerateIV();
            byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(data), aes.IV);
            return [.. aes.IV, .. cipher];
        }

        /// <exception cref="CryptographicException">The data was not encrypted with this key, or is damaged.</exception>
        public static string Decrypt(byte[] data, byte[] key)
        {
            if (data.Length < IvLength)
                throw new CryptographicException("Encrypted data is shorter than its IV.");
            using var aes = Aes.Create();
            aes.Key = key;
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(IvLength), data.AsSpan(0, IvLength)));
        }
    }
}
