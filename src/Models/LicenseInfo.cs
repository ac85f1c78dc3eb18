using System;

namespace Licensing.Models
{
    /// <summary>
    /// License data, as stored on the device and as carried in a signed key's payload.
    /// </summary>
    public class LicenseInfo
    {
        /// <summary>Product the license is for.</summary>
        public string ProductId { get; set; } = string.Empty;

        /// <summary>Device the license is bound to.</summary>
        public string DeviceId { get; set; } = string.Empty;

        /// <summary>Kind of license.</summary>
        public LicenseType LicenseType { get; set; }

        /// <summary>Number of devices the license may be used on.</summary>
        public int MaxDevices { get; set; }

        /// <summary>When the license was issued (UTC).</summary>
        public DateTime IssuedDate { get; set; }

        /// <summary>When the license expires (UTC), or null if it never expires.</summary>
        public DateTime? ExpirationDate { get; set; }

        /// <summary>The key the license was activated from, set after activation.</summary>
        public string LicenseKey { get; set; } = string.Empty;
    }
}
