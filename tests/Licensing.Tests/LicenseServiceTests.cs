/*
 * Exercises LicenseService and LicenseStorage against a fresh temporary data folder for each test
 * and the TestSetup configuration, whose private key is discarded, so no signed key can pass. The
 * tests cover the trial created on first start, keys and stored licenses that fail and leave or
 * bring back a trial, configuration errors reported together, and a saved file that is unreadable
 * as text and bound to the device id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Licensing.Models;
using Licensing.Services;
using Xunit;

namespace Licensing.Tests
{
    public class LicenseServiceTests : TestSetup
    {
        /// <summary>
        /// Each call builds a new service on the same DataDir, so a second instance shows what was
        /// persisted rather than what one instance holds in memory.
        /// </summary>
        private LicenseService NewService(LicenseConfiguration? config = null) => new(DataDir, Device, config ?? Config());

        /// <summary>
        /// Takes the device id directly, so a test can try to read the same file as another device
        /// would.
        /// </summary>
        private LicenseStorage NewStorage(string deviceId) => new(DataDir, deviceId, Config());

        /// <summary>
        /// Writes a license straight to storage without activation: IssuedDate stays at its default
        /// and the key is unsigned, so the service must judge a record it never validated.
        /// </summary>
        private Task StoreLicenseAsync(LicenseType type, double expiresInDays, string key) =>
            NewStorage("device-1").SaveLicenseAsync(new LicenseInfo
            {
                ProductId = "test-app",
                DeviceId = "device-1",
                LicenseType = type,
                ExpirationDate = DateTime.UtcNow.AddDays(expiresInDays),
                LicenseKey = key
            });

        [Fact]
        public async Task FirstStartCreatesSavedTrial()
        {
            var service = NewService();
            var trial = await service.GetCurrentLicenseAsync();

            Assert.Equal(LicenseType.Trial, trial.LicenseType);
            // The trial length is expiry minus issue date, which must equal 14 days to three
            // decimal places.
            Assert.Equal(14, (trial.ExpirationDate!.Value - trial.IssuedDate).TotalDays, 3);
            var stored = File.ReadAllText(Path.Combine(DataDir, "license.dat"));
            // The product id is absent from the raw file, so the saved license is not plain text.
            Assert.DoesNotContain("test-app", stored);

            var reloaded = await NewService().GetCurrentLicenseAsync();
            Assert.Equal(trial.ExpirationDate, reloaded.ExpirationDate);
            Assert.True(await service.IsLicenseValidAsync());
            Assert.False(await service.HasProLicenseAsync());
            // Remaining days come out whole and rounded down: a 14-day trial a moment old has
            // 13.99… days left, read as 13.
            Assert.Equal(13, await service.GetTrialDaysRemainingAsync());
        }

        [Fact]
        public async Task NoLicenseAndTrialDisabledThrows()
        {
            var config = Config();
            config.AllowTrial = false;

            // With no saved license and trials disallowed, the error names both the product and
            // the purchase address.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => NewService(config).GetCurrentLicenseAsync());
            Assert.Contains("test-app", ex.Message);
            Assert.Contains("https://example.com/buy", ex.Message);
        }

        [Fact]
        public async Task RejectedKeysLeaveStoredTrial()
        {
            var service = NewService();
            var trial = await service.GetCurrentLicenseAsync();

            var payload = JsonSerializer.SerializeToUtf8Bytes(new LicenseInfo
            {
                ProductId = "test-app",
                DeviceId = "device-1",
                LicenseType = LicenseType.Pro,
                IssuedDate = DateTime.UtcNow
            });
            // A newly made key pair signs a well-formed Pro payload, so verification against the
            // configured public key must fail.
            using var otherKey = RSA.Create(2048);
            var signature = otherKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var foreignKey = Convert.ToBase64String(payload) + "|" + Convert.ToBase64String(signature);

            // There are three failure paths. A key with no '|' separator fails. A signature from
            // another key fails. Text that is not Base64 is reported as a validation error rather
            // than thrown.
            Assert.Equal("Invalid license key structure", (await service.ActivateLicenseAsync("no-separator")).ErrorMessage);
            Assert.Equal("Invalid license signature", (await service.ActivateLicenseAsync(foreignKey)).ErrorMessage);
            var notBase64 = await service.ActivateLicenseAsync("not base64!|@@");
            Assert.False(notBase64.IsValid);
            Assert.StartsWith("License validation error", notBase64.ErrorMessage);

            // Failed activations leave the stored trial, expiry included, unchanged.
            Assert.False(await service.HasProLicenseAsync());
            var stored = await NewService().GetCurrentLicenseAsync();
            Assert.Equal(LicenseType.Trial, stored.LicenseType);
            Assert.Equal(trial.ExpirationDate, stored.ExpirationDate);
        }

        [Fact]
        public async Task ResetReplacesLicenseWithFreshTrial()
        {
            // A stored trial with 2.5 days left reads as 2.
            await StoreLicenseAsync(LicenseType.Trial, 2.5, "TRIAL");
            var service = NewService();
            Assert.Equal(2, await service.GetTrialDaysRemainingAsync());

            await service.ResetToTrialAsync();

            // After the reset, a full new trial shows 13 days both here and in a fresh instance,
            // so it was persisted.
            Assert.Equal(13, await service.GetTrialDaysRemainingAsync());
            Assert.Equal(13, await NewService().GetTrialDaysRemainingAsync());
        }

        [Fact]
        public void InvalidConfigurationIsRejectedWithItsErrors()
        {
            // ProductId and the salt are empty, the key is not XML, and TrialDays is 0 while
            // AllowTrial keeps its default of true. The constructor reports all four errors in one
            // message.
            var config = new LicenseConfiguration { PublicKey = "not a key", TrialDays = 0 };

            var ex = Assert.Throws<InvalidOperationException>(() => NewService(config));
            Assert.Contains("ProductId is required", ex.Message);
            Assert.Contains("PublicKey must be an RSA public key", ex.Message);
            Assert.Contains("EncryptionSalt is required", ex.Message);
            Assert.Contains("TrialDays must be positive", ex.Message);
        }

        /// <summary>
        /// An expired trial and an unexpired Pro license whose key has no valid signature both
        /// fail, and each is replaced by a fresh 14-day trial.
        /// </summary>
        [Theory]
        [InlineData(LicenseType.Trial, -1, "TRIAL")]
        [InlineData(LicenseType.Pro, 365, "bm90|c2lnbmVk")]
        public async Task StoredLicenseThatFailsIsReplacedByTrial(LicenseType type, int expiresInDays, string key)
        {
            await StoreLicenseAsync(type, expiresInDays, key);

            var license = await NewService().GetCurrentLicenseAsync();

            Assert.Equal(LicenseType.Trial, license.LicenseType);
            Assert.True(license.ExpirationDate > DateTime.UtcNow.AddDays(13));
        }

        [Fact]
        public async Task UnreadableLicenseFileReadsAsNoLicense()
        {
            // A file saved for device-1 reads back for device-1 but gives null for device-2, so
            // reading depends on the storage's device id.
            await NewStorage("device-1").SaveLicenseAsync(new LicenseInfo { ProductId = "test-app" });
            Assert.NotNull(await NewStorage("device-1").LoadLicenseAsync());
            Assert.Null(await NewStorage("device-2").LoadLicenseAsync());

            // Overwritten garbage reads as null instead of throwing.
            File.WriteAllBytes(Path.Combine(DataDir, "license.dat"), Encoding.UTF8.GetBytes("corrupt license file data"));
            Assert.Null(await NewStorage("device-1").LoadLicenseAsync());
        }
    }
}
