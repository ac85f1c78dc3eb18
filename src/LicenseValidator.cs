using System;
using System.Security.Cryptography;
using System.Text;
using Licensing.Models;

namespace Licensing.Services
{
    /// <summary>
    /// Validates license keys using public key cryptography.
    /// </summary>
    public class LicenseValidator
    {
        private readonly LicenseConfiguration _config;

        /// <summary>
        /// Initializes a new instance of the LicenseValidator class.
        /// </summary>
        /// <param name="config">License configuration for validation rules</param>
        public LicenseValidator(LicenseConfiguration config)
        {
            // The configuration is checked once at construction, so every ValidateLicense call can
            // assume a usable PublicKey and ProductId.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            
            // Validate configuration
            if (!_config.IsValid())
            {
                var errors = string.Join(", ", _config.GetValidationErrors());
                throw new InvalidOperationException($"Invalid license configuration: {errors}");
            }
        }

        /// <summary>
        /// Validates a license key using public key cryptography.
        /// </summary>
        /// <param name="licenseKey">License key to validate</param>
        /// <param name="currentDeviceId">Current device identifier</param>
        /// <returns>License validation result</returns>
        public LicenseValidationResult ValidateLicense(string licenseKey, string currentDeviceId)
        {
            try
            {
                // Parse license key format: Base64(licenseData)|Base64(signature)
                var parts = licenseKey.Replace("-", "").Replace("\r", "").Replace("\n", "").Split('|');
                if (parts.Length != 2)
                {
                    return new LicenseValidationResult 
                        { IsValid = false, ErrorMessage = "Invalid license key structure" };
                }

                var licenseData = Convert.FromBase64String(parts[0]);
                var signature = Convert.FromBase64String(parts[1]);

                // Verify signature
                using var rsa = RSA.Create();
                // The public key is parsed from XML on every call. A bad key throws and is
                // reported through the catch as a validation error.
                rsa.FromXmlString(_config.PublicKey);
                
                // The signature covers the raw payload bytes before JSON parsing. A single changed
                // byte in the payload fails here, before any field is read.
                var isValid = rsa.VerifyData(licenseData, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                
                if (!isValid)
                {
                    return new LicenseValidationResult 
                        { IsValid = false, ErrorMessage = "Invalid license signature" };
                }

                // Decode license information
                var licenseJson = Encoding.UTF8.GetString(licenseData);
                var licenseInfo = System.Text.Json.JsonSerializer.Deserialize<LicenseInfo>(licenseJson);
                
                if (licenseInfo == null)
                {
                    return new LicenseValidationResult 
                        { IsValid = false, ErrorMessage = "Failed to parse license data" };
                }

                // Verify product ID (configurable per application - constant-time)
                if (!FixedTimeEquals(licenseInfo.ProductId, _config.ProductId))
                {
                    return new LicenseValidationResult 
                        { IsValid = false, ErrorMessage = "License is not valid for this product" };
                }

                // Verify device binding (constant-time)
                if (!FixedTimeEquals(licenseInfo.DeviceId, currentDeviceId))
                {
                    return new LicenseValidationResult 
                        { IsValid = false, ErrorMessage = "License is not valid for this device" };
                }

                // Check expiration
                if (licenseInfo.ExpirationDate != null && licenseInfo.ExpirationDate < DateTime.UtcNow)
                {
                    return new LicenseValidationResult 
                    { 
                        IsValid = false, 
                        ErrorMessage = "License has expired",
                        LicenseInfo = licenseInfo
                    };
                }

                return new LicenseValidationResult 
                    { IsValid = true, LicenseInfo = licenseInfo };
            }
            catch (Exception ex)
            {
                // Bad Base64, bad XML or bad JSON all end here as IsValid false, so this method
                // never throws to its callers.
                return new LicenseValidationResult 
                    { IsValid = false, ErrorMessage = $"License validation error: {ex.Message}" };
            }
        }

        /// <summary>
        /// Constant-time string comparison to prevent timing attacks on license keys.
        /// </summary>
        private static bool FixedTimeEquals(string a, string b)
        {
            // A null value compares as an empty string. Differing lengths return false at once,
            // and only equal-length inputs are compared in constant time.
            var aBytes = Encoding.UTF8.GetBytes(a ?? string.Empty);
            var bBytes = Encoding.UTF8.GetBytes(b ?? string.Empty);
            return CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
        }

        /// <summary>
        /// Creates an automatic trial license for first-time users.
        /// </summary>
        /// <param name="deviceId">Current device identifier</param>
        /// <returns>Trial license information, or null if trial is disabled</returns>
        public LicenseInfo? CreateTrialLicense(string deviceId)
        {
            // The trial is built locally and is not signed. LicenseService therefore checks trials
            // by expiry only and never passes them to ValidateLicense.
            if (!_config.AllowTrial) return null;
            return new LicenseInfo
            {
                ProductId = _config.ProductId,
                DeviceId = deviceId,
                LicenseType = LicenseType.Trial,
                MaxDevices = 1,
                IssuedDate = DateTime.UtcNow,
                ExpirationDate = DateTime.UtcNow.AddDays(_config.TrialDays),
                LicenseKey = "TRIAL"
            };
        }
    }

    /// <summary>
    /// Result of license validation.
    /// </summary>
    public class LicenseValidationResult
    {
        /// <summary>
        /// Gets or sets whether the license is valid.
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Gets or sets the error message if validation failed.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the license information if validation succeeded.
        /// </summary>
        public LicenseInfo? LicenseInfo { get; set; }
    }
}
