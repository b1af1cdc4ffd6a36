using System;
using System.IO;
using Boost.App.Core.Services;

namespace Boost.App.Core.Services
{
    /// <summary>
    /// Represents SQL Server credentials.
    /// </summary>
    public class DatabaseCredentials
    {
        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        public string Username { get; init; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        public string Password { get; init; }

        /// <summary>
        /// Checks if the credentials are valid.
        /// </summary>
        /// <returns>True if both username and password are set, false otherwise.</returns>
        public bool IsValid() =>
            !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password);
    }

    /// <summary>
    /// Manages encrypted SQL Server credentials for shared data access.
    /// Credentials are encrypted with EncryptionManager and stored in the shared directory.
    /// The synchronous methods use an in-process lock for thread safety.
    /// </summary>
    public static class SqlCredentialManager
    {
        private const string CredentialsFileName = "sqlauth.enc";
        private static readonly object FileLock = new object();

        /// <summary>
        /// The password may contain '|' because parsing splits only at the first one; a username
        /// must not contain it.
        /// </summary>
        private const char CredentialDelimiter = '|';

        /// <summary>
        /// Saves SQL Server credentials (username and password) encrypted to the shared directory.
        /// Thread-safe operation using a lock.
        /// </summary>
        /// <param name="username">The SQL Server username</param>
        /// <param name="password">The SQL Server password</param>
        /// <exception cref="ArgumentException">Thrown when username or password is null or empty</exception>
        /// <exception cref="InvalidOperationException">Thrown when file operation fails or encryption fails</exception>
        public static void SaveCredentials(string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentException("Username cannot be empty.", nameof(username));
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentException("Password cannot be empty.", nameof(password));
            }

            try
            {
                // Validation sits outside the lock and the try, so ArgumentException is thrown as
                // is, not wrapped.
                lock (FileLock)
                {
                    var credentialString = $"{username}{CredentialDelimiter}{password}";
                    var key = EncryptionManager.GetEncryptionKey();
                    var encryptedData = EncryptionManager.Encrypt(credentialString, key);
                    var filePath = GetSecureFilePath();
                    // Cleared first because a Hidden or ReadOnly file can make WriteAllBytes fail
                    // with access denied.
                    ClearFileAttributesIfExists(filePath);
                    File.WriteAllBytes(filePath, encryptedData);
                    // Failure to set Hidden is ignored; the save still counts as successful.
                    TrySetFileAttributes(filePath);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to save credentials.", ex);
            }
        }

        /// <summary>
        /// Retrieves SQL Server credentials from the encrypted file.
        /// Thread-safe operation using a lock.
        /// </summary>
        /// <returns>DatabaseCredentials object, or null if credentials file does not exist</returns>
        public static DatabaseCredentials GetCredentials()
        {
            try
            {
                lock (FileLock)
                {
                    var filePath = GetSecureFilePath();

                    // Missing file, empty file, a decryption failure and any other exception all
                    // return null; callers cannot tell them apart.
                    if (!File.Exists(filePath))
                    {
                        return null;
                    }

                    var encryptedData = File.ReadAllBytes(filePath);
                    if (encryptedData.Length == 0)
                    {
                        return null;
                    }

                    var decryptionKey = EncryptionManager.GetEncryptionKey();
                    try
                    {
                        var decryptedData = EncryptionManager.Decrypt(encryptedData, decryptionKey);
                        return ParseCredentials(decryptedData);
                    }
                    catch (System.Security.Cryptography.CryptographicException)
                    {
                        return null;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Checks if SQL Server credentials file exists in the shared directory.
        /// </summary>
        /// <returns>True if credentials file exists, false otherwise.</returns>
        public static bool CredentialsExist()
        {
            // Not under the lock, and true even when the file is empty or cannot be decrypted.
            return File.Exists(GetSecureFilePath());
        }

        /// <summary>
        /// Removes SQL Server credentials file from shared directory.
        /// Thread-safe operation using a lock.
        /// </summary>
        /// <returns>True if credentials were removed successfully, false otherwise.</returns>
        public static bool RemoveCredentials()
        {
            lock (FileLock)
            {
                var filePath = GetSecureFilePath();

                if (!File.Exists(filePath))
                {
                    return false;
                }

                // Deletion failures return false instead of throwing, unlike the save methods.
                try
                {
                    ClearFileAttributesIfExists(filePath);
                    File.Delete(filePath);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Asynchronously saves SQL Server credentials (username and password) encrypted to the shared directory.
        /// </summary>
        /// <param name="username">The SQL Server username</param>
        /// <param name="password">The SQL Server password</param>
        /// <exception cref="ArgumentException">Thrown when username or password is null or empty</exception>
        /// <exception cref="InvalidOperationException">Thrown when file operation fails or encryption fails</exception>
        /// <returns>A task representing the asynchronous operation</returns>
        public static async System.Threading.Tasks.Task SaveCredentialsAsync(string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentException("Username cannot be empty.", nameof(username));
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentException("Password cannot be empty.", nameof(password));
            }

            try
            {
                // No lock here; the async and sync methods can overlap on the same file, since
                // FileLock guards only the sync calls.
                var credentialString = $"{username}{CredentialDelimiter}{password}";
                var key = await EncryptionManager.GetEncryptionKeyAsync();
                var encryptedData = EncryptionManager.Encrypt(credentialString, key);

                var filePath = GetSecureFilePath();

                // Ensure file is writable before saving
                ClearFileAttributesIfExists(filePath);
                await File.WriteAllBytesAsync(filePath, encryptedData);

                // Set file attributes for additional security
                TrySetFileAttributes(filePath);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to save credentials.", ex);
            }
        }

        /// <summary>
        /// Asynchronously retrieves SQL Server credentials from the encrypted file.
        /// </summary>
        /// <returns>A task representing the asynchronous operation. DatabaseCredentials object, or null if credentials file does not exist</returns>
        public static async System.Threading.Tasks.Task<DatabaseCredentials> GetCredentialsAsync()
        {
            try
            {
                var filePath = GetSecureFilePath();

                if (!File.Exists(filePath))
                {
                    return null;
                }

                var encryptedData = await File.ReadAllBytesAsync(filePath);

                if (encryptedData.Length == 0)
                {
                    return null;
                }
                var decryptionKey = await EncryptionManager.GetEncryptionKeyAsync();

                try
                {
                    var decryptedData = EncryptionManager.Decrypt(encryptedData, decryptionKey);
                    return ParseCredentials(decryptedData);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string GetSecureFilePath()
        {
            return SharedDirectoryProvider.GetSharedFilePath(CredentialsFileName);
        }

        /// <summary>
        /// Parses credentials from decrypted string.
        /// </summary>
        /// <param name="credentialString">Decrypted credential string in format "username|password"</param>
        /// <returns>DatabaseCredentials object, or null if parsing fails</returns>
        private static DatabaseCredentials ParseCredentials(string credentialString)
        {
            if (string.IsNullOrEmpty(credentialString))
            {
                return null;
            }

            // Count 2 keeps everything after the first delimiter in the password.
            var parts = credentialString.Split(CredentialDelimiter, 2);

            // No delimiter means the decrypted text is not a credential pair, so it reads as
            // absent.
            if (parts.Length != 2)
            {
                return null;
            }

            return new DatabaseCredentials
            {
                Username = parts[0],
                Password = parts[1]
            };
        }

        /// <summary>
        /// Clears read-only and other restrictive attributes if file exists.
        /// </summary>
        /// <param name="filePath">Path to the file.</param>
        private static void ClearFileAttributesIfExists(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    // Normal replaces every attribute, not just ReadOnly.
                    FileAttributes attributes = FileAttributes.Normal;
                    File.SetAttributes(filePath, attributes);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Attempts to set restrictive file attributes.
        /// </summary>
        /// <param name="filePath">Path to the file.</param>
        private static void TrySetFileAttributes(string filePath)
        {
            try
            {
                // Hidden replaces all existing attributes, so it is the file's only attribute
                // afterwards.
                FileAttributes attributes = FileAttributes.Hidden;
                File.SetAttributes(filePath, attributes);
            }
            catch
            {
            }
        }
    }
}
