using System;
using System.Linq;
using System.Threading.Tasks;
using Licensing.Models;
using Licensing.Interfaces;

namespace Licensing.Services
{
    /// <summary>
    /// Core service for managing licenses in the application.
    /// Handles license validation, activation, and state management.
    /// </summary>
    public class LicenseService
    {
        private readonly LicenseStorage _storage;
        private readonly LicenseValidator _validator;
        private readonly LicenseConfiguration _config;
        private readonly string _deviceId;
        private LicenseInfo? _currentLicense;

        /// <summary>
        /// Initializes a new instance of the LicenseService class.
        /// </summary>
        /// <param name="appDataDirectory">Application data directory for license storage</param>
        /// <param name="deviceIdentifier">Device identifier implementation</param>
        /// <param name="config">License configuration</param>
        public LicenseService(string appDataDirectory, IDeviceIdentifier deviceIdentifier, LicenseConfiguration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _deviceId = deviceIdentifier.GetDeviceId();
            _storage = new LicenseStorage(appDataDirectory, _deviceId, config);
            _validator = new LicenseValidator(config);
        }

        /// <summary>
        /// Gets the current device identifier.
        /// </summary>
        public string DeviceId => _deviceId;

        /// <summary>
        /// Gets the current license configuration.
        /// </summary>
        public LicenseConfiguration Config => _config;

        /// <summary>
        /// Loads and validates the current license.
        /// Priority: Pro license (valid) > Trial license (valid) > Auto-create trial
        /// </summary>
        /// <returns>Current license information</returns>
        public async Task<LicenseInfo> GetCurrentLicenseAsync()
        {
            // The cached license is returned without rechecking expiry, so a trial or key that
            // expires while the process runs stays cached here. Callers that need a fresh check go
            // through IsLicenseValidAsync, which tests ExpirationDate again.
            if (_currentLicense != null)
                return _currentLicense;

            // Try to load existing license
            _currentLicense = await _storage.LoadLicenseAsync();

            // A stored non-trial license is trusted only after its key passes signature, product,
            // device and expiry checks. The stored LicenseInfo fields themselves are never used as
            // proof.
            if (_currentLicense != null)
            {
                // Validate existing license
                if (_currentLicense.LicenseType == LicenseType.Trial)
                {
                    // For trial, check expiration
                    if (_currentLicense.ExpirationDate == null || _currentLicense.ExpirationDate > DateTime.UtcNow)
                        return _currentLicense;
                }
                else
                {
                    // For PRO license, validate key
                    var validationResult = _validator.ValidateLicense(_currentLicense.LicenseKey, _deviceId);
                    if (validationResult.IsValid)
                        return _currentLicense;
                }
                // License expired or invalid - delete and fall through
                await _storage.DeleteLicenseAsync();
                // After deletion the method falls through to trial creation, so an expired key
                // quietly becomes a fresh trial whenever AllowTrial is set.
                _currentLicense = null;
            }

            // No valid license found: create a trial license.
            _currentLicense = _validator.CreateTrialLicense(_deviceId);
            // CreateTrialLicense returns null only when AllowTrial is false. That is the one path
            // that reaches the exception below.
            if (_currentLicense != null)
            {
                await _storage.SaveLicenseAsync(_currentLicense);
                return _currentLicense;
            }

            // (CreateTrialLicense returns null only when AllowTrial=false)
            throw new InvalidOperationException(
                $"No valid license for {_config.ProductId} and trial mode is disabled. " +
                $"Purchase a license at {_config.PurchaseUrl}");
        }

        /// <summary>
        /// Activates a new license from the provided license key.
        /// </summary>
        /// <param name="licenseKey">License key to activate</param>
        /// <returns>Validation result</returns>
        public async Task<LicenseValidationResult> ActivateLicenseAsync(string licenseKey)
        {
            var validationResult = _validator.ValidateLicense(licenseKey, _deviceId);
            
            // A key that fails validation leaves both the stored license and the cached license
            // untouched. An expired key returns IsValid false with LicenseInfo set and is not
            // saved either.
            if (validationResult.IsValid && validationResult.LicenseInfo != null)
            {
                // The raw key is copied onto the decoded info so that a later load can validate
                // the signature again.
                validationResult.LicenseInfo.LicenseKey = licenseKey;
                await _storage.SaveLicenseAsync(validationResult.LicenseInfo);
                _currentLicense = validationResult.LicenseInfo;
            }
            
            return validationResult;
        }

        /// <summary>
        /// Checks if the current license is valid and not expired.
        /// </summary>
        /// <returns>True if license is valid</returns>
        public async Task<bool> IsLicenseValidAsync()
        {
            var license = await GetCurrentLicenseAsync();
            
            // Check expiration
            if (license.ExpirationDate != null && license.ExpirationDate < DateTime.UtcNow)
                return false;
            
            // Trial with valid expiry is valid
            if (license.LicenseType == LicenseType.Trial)
                return true;
            
            // PRO license validation
            var validationResult = _validator.ValidateLicense(license.LicenseKey, _deviceId);
            return validationResult.IsValid;
        }

        /// <summary>
        /// Gets the current trial days remaining, or null if not a trial license.
        /// </summary>
        public async Task<int?> GetTrialDaysRemainingAsync()
        {
            var license = await GetCurrentLicenseAsync();
            if (license.LicenseType != LicenseType.Trial || license.ExpirationDate == null)
                return null;
            // TimeSpan.Days truncates, so 2 days 23 hours left reports 2. Math.Max clamps a past
            // expiry to 0 rather than a negative count.
            var days = (license.ExpirationDate.Value - DateTime.UtcNow).Days;
            return Math.Max(0, days);
        }

        /// <summary>
        /// Checks if current license is a valid PRO license.
        /// </summary>
        public async Task<bool> HasProLicenseAsync()
        {
            var license = await GetCurrentLicenseAsync();
            // Both calls hit the same cached license, so the second call does not reload from
            // disk.
            return license.LicenseType != LicenseType.Trial && await IsLicenseValidAsync();
        }

        /// <summary>
        /// Deletes the current license and falls back to a trial license.
        /// </summary>
        public async Task ResetToTrialAsync()
        {
            // Clearing the cache is required, because otherwise GetCurrentLicenseAsync would
            // return the old license and never create a trial.
            await _storage.DeleteLicenseAsync();
            _currentLicense = null;
            await GetCurrentLicenseAsync(); // Creates trial license
        }
    }
}
