using System.IO;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using System;
using System.Text.Json;
using Licensing.Models;

namespace Licensing.Services
{
    /// <summary>
    /// Handles secure storage and retrieval of license data.
    /// Uses AES encryption with device-specific key derivation.
    /// </summary>
    public class LicenseStorage
    {
        private readonly string _licenseFilePath;
        private readonly string _deviceId;
        private readonly string _encryptionSalt;
        private readonly byte[] _derivedKey;

        /// <summary>
        /// Initializes a new instance of the LicenseStorage class.
        /// </summary>
        /// <param name="appDataDirectory">Application data directory</param>
        /// <param name="deviceId">Device identifier for key derivation</param>
        /// <param name="config">License configuration for storage settings</param>
        public LicenseStorage(string appDataDirectory, string deviceId, LicenseConfiguration config)
        {
            // The file path depends on config.LicenseFileName. Two products that share a directory
            // and file name would overwrite each other's license.
            _licenseFilePath = Path.Combine(appDataDirectory, config.LicenseFileName);
            _deviceId = deviceId;
            _encryptionSalt = config.EncryptionSalt;
            
            // Derive encryption key from device ID and salt (application-specific)
            using var pbkdf2 = new Rfc2898DeriveBytes(_deviceId, Encoding.UTF8.GetBytes(_encryptionSalt), 10000, HashAlgorithmName.SHA256);
            _derivedKey = pbkdf2.GetBytes(32); // 256-bit key
        }

        /// <summary>
        /// Saves license information to encrypted storage.
        /// </summary>
        /// <param name="licenseInfo">License information to save</param>
        public async Task SaveLicenseAsync(LicenseInfo licenseInfo)
        {
            try
            {
                var json = JsonSerializer.Serialize(licenseInfo);
                var encryptedData = EncryptString(json);
                
                // Write atomically using temporary file
                var tempPath = _licenseFilePath + ".tmp";
                // The data is written to a temporary file and then moved over the target with
                // overwrite, so a crash mid-write leaves the old file intact rather than a
                // truncated one.
                await File.WriteAllBytesAsync(tempPath, encryptedData);
                File.Move(tempPath, _licenseFilePath, true);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to save license: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Loads license information from encrypted storage.
        /// </summary>
        /// <returns>License information or null if not found</returns>
        public async Task<LicenseInfo?> LoadLicenseAsync()
        {
            // Any failure, including a wrong key, bad padding or bad JSON, is reported as "no
            // license". The caller then deletes the file or starts a trial, so an unreadable file
            // never blocks startup.
            try
            {
                if (!File.Exists(_licenseFilePath))
                    return null;
                
                var encryptedData = await File.ReadAllBytesAsync(_licenseFilePath);
                var json = DecryptString(encryptedData);
                return JsonSerializer.Deserialize<LicenseInfo>(json);
            }
            catch (Exception)
            {
                // Corrupted file or decryption failed - return null
                return null;
            }
        }

        /// <summary>
        /// Deletes the license file from storage.
        /// </summary>
        public async Task DeleteLicenseAsync()
        {
            if (File.Exists(_licenseFilePath))
                await Task.Run(() => File.Delete(_licenseFilePath));
        }

        /// <summary>
        /// Encrypts a string using AES with device-specific key derivation.
        /// </summary>
        /// <param name="plainText">Text to encrypt</param>
        /// <returns>Encrypted bytes with IV prepended</returns>
        private byte[] EncryptString(string plainText)
        {
            // A fresh 16-byte IV is made on each save, so the same license encrypts to different
            // bytes each time. The IV is stored in the clear as the first 16 bytes.
            var iv = RandomNumberGenerator.GetBytes(16); // AES block size
            using var aes = Aes.Create();
            aes.Key = _derivedKey;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            
            using var encryptor = aes.CreateEncryptor();
            using var ms = new MemoryStream();
            
            // Write IV first
            ms.Write(iv, 0, iv.Length);
            
            // The writer and crypto stream must be disposed before ms.ToArray(), because disposal
            // flushes the final padded block.
            using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
            using (var sw = new StreamWriter(cs))
            {
                sw.Write(plainText);
            }

            return ms.ToArray();
        }

        /// <summary>
        /// Decrypts bytes that were encrypted with EncryptString.
        /// </summary>
        /// <param name="cipherTextWithIv">Encrypted bytes with IV prepended</param>
        /// <returns>Decrypted string</returns>
        private string DecryptString(byte[] cipherTextWithIv)
        {
            // Layout is a 16-byte IV followed by the ciphertext. Exactly 16 bytes gives empty
            // ciphertext, which the decryptor rejects as bad padding.
            if (cipherTextWithIv.Length < 16)
                throw new CryptographicException("Invalid encrypted data: too short");
            
            var iv = new byte[16];
            Buffer.BlockCopy(cipherTextWithIv, 0, iv, 0, 16);
            
            var cipherText = new byte[cipherTextWithIv.Length - 16];
            Buffer.BlockCopy(cipherTextWithIv, 16, cipherText, 0, cipherText.Length);
            
            using var aes = Aes.Create();
            aes.Key = _derivedKey;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            
            using var decryptor = aes.CreateDecryptor();
            using var ms = new MemoryStream(cipherText);
            using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            using var sr = new StreamReader(cs);
            return sr.ReadToEnd();
        }
    }
}
