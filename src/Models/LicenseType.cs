using System.Text.Json.Serialization;

namespace Licensing.Models
{
    /// <summary>
    /// Kind of license.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<LicenseType>))]
    public enum LicenseType
    {
        /// <summary>Automatic, time-limited trial created on the device.</summary>
        Trial,

        /// <summary>Paid license activated from a signed key.</summary>
        Pro
    }
}
