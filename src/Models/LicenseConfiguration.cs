using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Licensing.Models
{
    /// <summary>
    /// Application-specific licensing settings, supplied by the application.
    /// </summary>
    public class LicenseConfiguration
    {
        /// <summary>Product identifier that license keys must carry.</summary>
        public string ProductId { get; set; } = string.Empty;

        /// <summary>RSA public key, as XML, that license keys are verified with.</summary>
        public string PublicKey { get; set; } = string.Empty;

        /// <summary>Where a license can be purchased.</summary>
        public string PurchaseUrl { get; set; } = string.Empty;

        /// <summary>Name of the encrypted license file in the data directory.</summary>
        public string LicenseFileName { get; set; } = "license.dat";

        /// <summary>Application-specific salt for the license file's encryption key.</summary>
        public string EncryptionSalt { get; set; } = string.Empty;

        /// <summary>Whether a trial is created when there is no valid license.</summary>
        public bool AllowTrial { get; set; } = true;

        /// <summary>Length of the trial in days.</summary>
        public int TrialDays { get; set; } = 14;

        /// <summary>
        /// Checks whether the configuration can be used.
        /// </summary>
        public bool IsValid() => GetValidationErrors().Count == 0;

        /// <summary>
        /// Lists what is wrong with the configuration.
        /// </summary>
        public List<string> GetValidationErrors()
        {
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(ProductId))
                errors.Add("ProductId is required");
            try
            {
                using var rsa = RSA.Create();
                rsa.FromXmlString(PublicKey);
            }
            catch (Exception)
            {
                errors.Add("PublicKey must be an RSA public key in XML format");
            }
            if (string.IsNullOrWhiteSpace(LicenseFileName))
                errors.Add("LicenseFileName is required");
            if (string.IsNullOrEmpty(EncryptionSalt))
                errors.Add("EncryptionSalt is required");
            if (AllowTrial && TrialDays <= 0)
                errors.Add("TrialDays must be positive when AllowTrial is set");
            return errors;
        }
    }
}
