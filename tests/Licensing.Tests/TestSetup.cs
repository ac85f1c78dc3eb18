using System.Security.Cryptography;
using Licensing.Interfaces;
using Licensing.Models;

namespace Licensing.Tests
{
    internal sealed class FixedDevice(string id) : IDeviceIdentifier
    {
        public string GetDeviceId() => id;
    }

    /// <summary>
    /// A fresh data folder per test, and a configuration whose public key's private half is
    /// dropped at once, so no test can sign a key that passes.
    /// </summary>
    public abstract class TestSetup : IDisposable
    {
        private static readonly string PublicKey = CreatePublicKey();

        protected readonly string DataDir = Directory.CreateTempSubdirectory("licensing-tests-").FullName;

        protected static readonly IDeviceIdentifier Device = new FixedDevice("device-1");

        protected static LicenseConfiguration Config() => new()
        {
            ProductId = "test-app",
            PublicKey = PublicKey,
            PurchaseUrl = "https://example.com/buy",
            EncryptionSalt = "test-salt",
            TrialDays = 14
        };

        private static string CreatePublicKey()
        {
            using var rsa = RSA.Create(2048);
            return rsa.ToXmlString(false);
        }

        public void Dispose() => Directory.Delete(DataDir, true);
    }
}
