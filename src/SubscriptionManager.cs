using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Licensing.Interfaces;
using Licensing.Models;

namespace Licensing.Services
{
    /// <summary>
    /// Manages CalbeRo subscription authentication, status checks, and license sync.
    /// Supports offline mode with graceful degradation.
    /// </summary>
    public class SubscriptionManager : IDisposable
    {
        private readonly string _apiBaseUrl;
        private readonly string _productId;
        private readonly string _appDataDirectory;
        private readonly string _deviceId;
        private readonly LicenseConfiguration _config;
        private readonly LicenseService _licenseService;
        private readonly HttpClient _httpClient;

        private SubscriptionCredentials? _credentials;
        private SubscriptionStatus? _lastStatus;
        private byte[]? _cachedDerivedKey;
        private byte[]? _cachedSalt;

        /// <summary>
        /// How many days before expiry to start renewal attempts.
        /// During this period, renewal happens silently on each startup.
        /// </summary>
        private const int RenewalThresholdDays = 7;

        /// <summary>
        /// File name for saved credentials.
        /// </summary>
        private const string CredentialsFileName = ".subscription.dat";

        /// <summary>
        /// File name for the persisted per-installation salt.
        /// </summary>
        private const string SaltFileName = ".subscription.salt";

        /// <summary>
        /// Salt size in bytes used to derive the encryption key for credentials.
        /// </summary>
        private const int SaltLength = 16;

        /// <summary>
        /// Serializes credential load/save operations to prevent concurrent file access.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _credentialLock = new System.Threading.SemaphoreSlim(1, 1);

        private readonly string _credentialsFilePath;

        /// <summary>
        /// Creates a SubscriptionManager with its own HttpClient for the given API base URL.
        /// </summary>
        private SubscriptionManager(
            string apiBaseUrl,
            string productId,
            string appDataDirectory,
            IDeviceIdentifier deviceIdentifier,
            LicenseConfiguration config)
        {
            _apiBaseUrl = apiBaseUrl.TrimEnd('/');
            _productId = productId;
            _appDataDirectory = appDataDirectory;
            _deviceId = deviceIdentifier.GetDeviceId();
            _config = config;
            _licenseService = new LicenseService(appDataDirectory, deviceIdentifier, config);
            _credentialsFilePath = Path.Combine(appDataDirectory, CredentialsFileName);

            // The 15-second timeout bounds each request. When it expires, HttpClient raises
            // TaskCanceledException, which the methods below handle as offline or timeout.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(_apiBaseUrl),
                Timeout = TimeSpan.FromSeconds(15)
            };
        }

        /// <summary>
        /// Factory method - CalbeRo apps should always use this.
        /// </summary>
        public static SubscriptionManager Create(
            string productId,
            string appDataDirectory,
            IDeviceIdentifier deviceIdentifier,
            LicenseConfiguration config,
            string apiBaseUrl = "https://calbero.com")
        {
            return new SubscriptionManager(apiBaseUrl, productId, appDataDirectory, deviceIdentifier, config);
        }

        /// <summary>Whether the user is currently logged in (has valid credentials).</summary>
        public bool IsLoggedIn => _credentials?.IsTokenValid == true;

        /// <summary>The last known subscription status.</summary>
        public SubscriptionStatus? CurrentStatus => _lastStatus;

        /// <summary>The underlying license service (for advanced operations).</summary>
        public LicenseService LicenseService => _licenseService;

        /// <summary>The logged-in user's email.</summary>
        public string? UserEmail => _credentials?.Email;

        /// <summary>The logged-in user's username.</summary>
        public string? Username => _credentials?.Username;

        #region High-Level API (one call to protect any feature)

        /// <summary>
        /// THE SINGLE METHOD your app needs to protect any feature.
        /// Handles everything automatically: check license → auto-trial → renew → status.
        ///
        /// Usage: if (!await _sub.EnsureLicenseValidAsync()) RejectAccess();
        /// </summary>
        public async Task<bool> EnsureLicenseValidAsync()
        {
            var license = await _licenseService.GetCurrentLicenseAsync();

            // PRO license: check if renewal is needed
            if (license != null && license.LicenseType != LicenseType.Trial)
            {
                // A non-trial license with no expiry date counts as 0 days left. It therefore
                // always falls into the renewal branch, and it is rejected when renewal fails.
                var daysRemaining = license.ExpirationDate.HasValue
                    ? (license.ExpirationDate.Value - DateTime.UtcNow).TotalDays
                    : 0;

                // If close to expiry, silently try to renew
                if (daysRemaining <= RenewalThresholdDays)
                {
                    // Renewal is tried first. If it fails, for example while offline, the license
                    // is still accepted as long as any time remains: 0.5 days left still passes,
                    // and -0.1 does not.
                    return await TryAutoRenewAsync() || daysRemaining > 0;
                }
                return true; // PRO license still valid
            }

            // No PRO license: try to renew from subscription (may get a fresh PRO)
            if (await TryAutoRenewAsync()) return true;

            // No PRO, no subscription → trial license
            return license != null && license.LicenseType == LicenseType.Trial && await _licenseService.IsLicenseValidAsync();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Authenticates the user via POST /api/subscription/authenticate.
        /// If subscription is active, automatically requests and activates a license.
        /// </summary>
        /// <returns>Authentication result with subscription status</returns>
        public async Task<SubscriptionStatus> LoginAsync(string email, string password)
        {
            try
            {
                var payload = new { email, password };
                var response = await _httpClient.PostAsJsonAsync("/api/subscription/authenticate", payload);

                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await response.Content.ReadAsStringAsync();
                    return new SubscriptionStatus
                    {
                        IsActive = false,
                        Status = "error",
                        ErrorMessage = response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                            ? "Email ou mot de passe incorrect"
                            : $"Erreur serveur ({(int)response.StatusCode})",
                        IsOnlineResult = true
                    };
                }

                // A 2xx response whose body is the JSON null yields a null result here. A
                // malformed body throws JsonException, which none of the catches below handle.
                var result = await response.Content.ReadFromJsonAsync<AuthenticateApiResponse>();
                if (result == null)
                {
                    return new SubscriptionStatus { Status = "error", ErrorMessage = "Invalid server response" };
                }

                // Save credentials locally (encrypted)
                _credentials = new SubscriptionCredentials
                {
                    Email = email,
                    Token = result.Token,
                    TokenExpiresAt = result.ExpiresAt,
                    Username = result.User?.Username ?? email
                };
                // Credentials are saved before the subscription is examined, so the login persists
                // even when there is no active subscription.
                await SaveCredentialsAsync();

                _lastStatus = new SubscriptionStatus
                {
                    IsActive = result.Subscription?.IsActive ?? false,
                    Status = result.Subscription?.Status ?? "none",
                    CurrentPeriodEnd = result.Subscription?.CurrentPeriodEnd,
                    CancelAtPeriodEnd = result.Subscription?.CancelAtPeriodEnd ?? false,
                    IsOnlineResult = true
                };

                // If active subscription, automatically get a license for this device
                if (_lastStatus.IsActive)
                {
                    // The result of renewal is ignored, so a failed license fetch still reports
                    // the subscription as active.
                    await RenewLicenseAsync();
                }

                return _lastStatus;
            }
            catch (HttpRequestException ex)
            {
                // Login failures caused by the network are returned as a status rather than
                // thrown. Unlike CheckSubscriptionAsync, they report "error" and not "offline".
                return new SubscriptionStatus
                {
                    Status = "error",
                    ErrorMessage = "Impossible de contacter le serveur : " + ex.Message
                };
            }
            catch (TaskCanceledException)
            {
                return new SubscriptionStatus
                {
                    Status = "error",
                    ErrorMessage = "Délai de connexion dépassé"
                };
            }
        }

        /// <summary>
        /// Logs out: clears saved credentials.
        /// </summary>
        public async Task LogoutAsync()
        {
            // Only the credentials are cleared. Any license already activated stays on disk and
            // keeps working.
            _credentials = null;
            _lastStatus = null;

            if (File.Exists(_credentialsFilePath))
            {
                await Task.Run(() => File.Delete(_credentialsFilePath));
            }
        }

        /// <summary>
        /// Checks subscription status via GET /api/subscription/check.
        /// Returns an offline status when the server cannot be reached.
        /// </summary>
        public async Task<SubscriptionStatus> CheckSubscriptionAsync()
        {
            // Credentials are loaded lazily here so that a status check works at startup without a
            // fresh login.
            await LoadCredentialsAsync();

            if (_credentials == null || !_credentials.IsTokenValid)
            {
                return new SubscriptionStatus
                {
                    Status = "not_logged_in",
                    ErrorMessage = "Non connecté. Veuillez vous connecter."
                };
            }

            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "/api/subscription/check");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _credentials.Token);

                var response = await _httpClient.SendAsync(request);

                // A 401 means the token was rejected, so the saved credentials are wiped. The next
                // call then reports "not_logged_in".
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await LogoutAsync();
                    return new SubscriptionStatus
                    {
                        Status = "token_expired",
                        ErrorMessage = "Session expirée. Veuillez vous reconnecter."
                    };
                }

                if (!response.IsSuccessStatusCode)
                {
                    return new SubscriptionStatus { Status = "error", ErrorMessage = $"Erreur serveur ({(int)response.StatusCode})" };
                }

                var result = await response.Content.ReadFromJsonAsync<CheckApiResponse>();

                _lastStatus = new SubscriptionStatus
                {
                    IsActive = result?.IsActive ?? false,
                    Status = result?.Status ?? "unknown",
                    CurrentPeriodEnd = result?.CurrentPeriodEnd,
                    DaysRemaining = result?.DaysRemaining,
                    CancelAtPeriodEnd = result?.CancelAtPeriodEnd ?? false,
                    IsOnlineResult = true
                };

                return _lastStatus;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Offline: report offline status
                return new SubscriptionStatus
                {
                    Status = "offline",
                    ErrorMessage = "Vérification impossible (mode hors-ligne)"
                };
            }
        }

        /// <summary>
        /// Requests a new license via POST /api/subscription/license.
        /// Called when user logs in with active subscription, or when they want to re-validate.
        /// Uses the saved token, so it also works on startup without a new login.
        /// </summary>
        public async Task<bool> RenewLicenseAsync()
        {
            await LoadCredentialsAsync();

            if (_credentials == null || !_credentials.IsTokenValid)
                return false;

            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "/api/subscription/license");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _credentials.Token);
                // The license is requested for this exact product and device, so the signed key
                // passes the product and device binding checks in ValidateLicense.
                request.Content = JsonContent.Create(new { productId = _productId, deviceId = _deviceId });

                var response = await _httpClient.SendAsync(request);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await LogoutAsync();
                    return false;
                }

                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    // Subscription expired, no license issued
                    return false;
                }

                if (!response.IsSuccessStatusCode)
                    return false;

                var result = await response.Content.ReadFromJsonAsync<LicenseApiResponse>();

                if (result?.LicenseKey == null)
                    return false;

                // Activate the license locally (same pipeline as manual key entry)
                var activationResult = await _licenseService.ActivateLicenseAsync(result.LicenseKey);
                return activationResult.IsValid;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Network error: don't remove existing valid license
                return false;
            }
        }

        /// <summary>
        /// Attempts to check subscription and renew license if still active.
        /// Returns true if license was successfully renewed.
        /// </summary>
        private async Task<bool> TryAutoRenewAsync()
        {
            // CheckSubscriptionAsync and RenewLicenseAsync load credentials again, which is cheap
            // because the load returns early once _credentials is set.
            await LoadCredentialsAsync();

            if (_credentials == null || !_credentials.IsTokenValid)
                return false;

            var status = await CheckSubscriptionAsync();
            if (!status.IsActive)
                return false;

            return await RenewLicenseAsync();
        }

        #endregion

        #region Credential Storage

        private async Task LoadCredentialsAsync()
        {
            // This fast path is unlocked. It is fine only because assignment happens once, under
            // the lock, and a loaded value is never replaced except by logout or a fresh login.
            if (_credentials != null)
                return;

            // Serialize credential reads so two threads cannot load/delete the file in parallel.
            await _credentialLock.WaitAsync();
            try
            {
                // Re-check under the lock: another thread may have already loaded credentials
                // while we were waiting, in which case return the same instance.
                if (_credentials != null)
                    return;

                if (!File.Exists(_credentialsFilePath))
                    return;

                // The key comes from the device ID plus the installation salt. A missing or
                // replaced salt file produces a different key, decryption fails, and the catch
                // below deletes the credentials file.
                var key = await GetOrCreateDerivedKeyAsync();
                var encrypted = await File.ReadAllBytesAsync(_credentialsFilePath);
                var json = DecryptString(encrypted, key);
                _credentials = JsonSerializer.Deserialize<SubscriptionCredentials>(json);
            }
            catch (CryptographicException)
            {
                // Corrupted or tampered credentials file - delete it
                try { File.Delete(_credentialsFilePath); } catch { }
                _credentials = null;
            }
            catch (JsonException)
            {
                // Corrupted JSON in credentials file - delete it
                try { File.Delete(_credentialsFilePath); } catch { }
                _credentials = null;
            }
            catch (Exception)
            {
                // Other errors, such as I/O failures, leave the file in place so that a temporary
                // error does not force a new login.
                _credentials = null;
            }
            finally
            {
                _credentialLock.Release();
            }
        }

        private async Task SaveCredentialsAsync()
        {
            // With nothing to save, no file is written. A logout followed by a save therefore does
            // not recreate the file.
            if (_credentials == null)
                return;

            // Save failures are swallowed because the in-memory login still works. Only the next
            // start is affected.
            try
            {
                // Ensure directory exists
                var dir = Path.GetDirectoryName(_credentialsFilePath);
                if (dir != null && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var key = await GetOrCreateDerivedKeyAsync();
                var json = JsonSerializer.Serialize(_credentials);
                var encrypted = EncryptString(json, key);

                // Atomic write: write to temp file then move (match LicenseStorage pattern)
                var tempPath = _credentialsFilePath + ".tmp";
                await File.WriteAllBytesAsync(tempPath, encrypted);
                File.Move(tempPath, _credentialsFilePath, true);
            }
            catch (Exception)
            {
                // Silently fail - credentials just won't persist
            }
        }

        /// <summary>
        /// Gets or creates the derived encryption key, using a persisted per-installation salt.
        /// Caches the result in memory to avoid repeated expensive PBKDF2 computations.
        /// </summary>
        private async Task<byte[]> GetOrCreateDerivedKeyAsync()
        {
            // The derived key is cached for the life of this instance. The salt is read once and
            // never re-read, even if the file changes on disk.
            if (_cachedDerivedKey != null)
                return _cachedDerivedKey;

            var salt = await GetOrCreateSaltAsync();
            using var pbkdf2 = new Rfc2898DeriveBytes(_deviceId, salt, 10000, HashAlgorithmName.SHA256);
            _cachedDerivedKey = pbkdf2.GetBytes(32); // 256-bit key
            return _cachedDerivedKey;
        }

        /// <summary>
        /// Gets or creates a persistent per-installation salt file.
        /// The salt is stored unencrypted in AppData; it is not sensitive (only the device ID/credentials it protects are).
        /// Uses FileMode.CreateNew for atomic creation to prevent race conditions.
        /// </summary>
        private async Task<byte[]> GetOrCreateSaltAsync()
        {
            if (_cachedSalt != null)
                return _cachedSalt;

            var saltPath = Path.Combine(_appDataDirectory, SaltFileName);

            // Try to read existing salt
            if (File.Exists(saltPath))
            {
                var existingSalt = await File.ReadAllBytesAsync(saltPath);
                // A salt file of the wrong length is ignored and a new salt is attempted.
                // CreateNew then fails because the file exists, and the catch below adopts the
                // wrong-length bytes.
                if (existingSalt.Length == SaltLength)
                {
                    _cachedSalt = existingSalt;
                    return _cachedSalt;
                }
            }

            // Generate new salt
            var salt = RandomNumberGenerator.GetBytes(SaltLength);

            // Atomic creation: FileMode.CreateNew fails if another thread already created it
            var dir = Path.GetDirectoryName(saltPath);
            if (dir != null && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            try
            {
                // FileStream with CreateNew mode is atomic - only one thread succeeds
                await using var fs = new FileStream(saltPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await fs.WriteAsync(salt);
                _cachedSalt = salt;
            }
            catch (IOException)
            {
                // The file already exists (e.g. another thread created it after our File.Exists check)
                // Read the existing file instead
                // Any IOException lands here, not only "already exists". The read can throw in
                // turn, and the exception propagates to the callers' catch blocks.
                _cachedSalt = await File.ReadAllBytesAsync(saltPath);
            }

            return _cachedSalt;
        }

        /// <summary>
        /// Encrypts a string using AES with device-specific key derivation.
        /// IV is generated per call for proper CBC security.
        /// </summary>
        private byte[] EncryptString(string plainText, byte[] key)
        {
            // Generate new IV per call for proper CBC security
            var iv = RandomNumberGenerator.GetBytes(SaltLength);
            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var encryptor = aes.CreateEncryptor();
            using var ms = new MemoryStream();

            // Write IV first
            ms.Write(iv, 0, iv.Length);

            // The writer and crypto stream are disposed before ToArray so that the final padded
            // block is flushed into ms.
            using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
            using (var sw = new StreamWriter(cs))
            {
                sw.Write(plainText);
            }

            return ms.ToArray();
        }

        /// <summary>
        /// Decrypts bytes that were encrypted with EncryptString.
        /// Expects IV prepended to the ciphertext.
        /// </summary>
        private string DecryptString(byte[] cipherTextWithIv, byte[] key)
        {
            // The file layout is the IV followed by the ciphertext, matching EncryptString.
            // Anything shorter than one IV is treated as corrupt and triggers deletion in
            // LoadCredentialsAsync.
            if (cipherTextWithIv.Length < SaltLength)
                throw new CryptographicException("Invalid encrypted data: too short");

            var iv = new byte[SaltLength];
            Buffer.BlockCopy(cipherTextWithIv, 0, iv, 0, SaltLength);

            var cipherText = new byte[cipherTextWithIv.Length - SaltLength];
            Buffer.BlockCopy(cipherTextWithIv, SaltLength, cipherText, 0, cipherText.Length);

            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var decryptor = aes.CreateDecryptor();
            using var ms = new MemoryStream(cipherText);
            using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            using var sr = new StreamReader(cs);
            return sr.ReadToEnd();
        }

        #endregion

        #region API Response Models

        private class AuthenticateApiResponse
        {
            public string Token { get; set; } = string.Empty;
            public DateTime ExpiresAt { get; set; }
            public AuthUserInfo? User { get; set; }
            public AuthSubscriptionInfo? Subscription { get; set; }
        }

        private class AuthUserInfo
        {
            public int Id { get; set; }
            public string Email { get; set; } = string.Empty;
            public string Username { get; set; } = string.Empty;
        }

        private class AuthSubscriptionInfo
        {
            public bool IsActive { get; set; }
            public string Status { get; set; } = "none";
            public DateTime? CurrentPeriodEnd { get; set; }
            public bool CancelAtPeriodEnd { get; set; }
        }

        private class CheckApiResponse
        {
            public bool IsActive { get; set; }
            public string Status { get; set; } = "none";
            public DateTime? CurrentPeriodEnd { get; set; }
            public int? DaysRemaining { get; set; }
            public bool CancelAtPeriodEnd { get; set; }
        }

        private class LicenseApiResponse
        {
            public string? LicenseKey { get; set; }
            public string ProductId { get; set; } = string.Empty;
            public string LicenseType { get; set; } = string.Empty;
            public DateTime ExpirationDate { get; set; }
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            _httpClient.Dispose();
            _credentialLock.Dispose();
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
