using System;

namespace Licensing.Models
{
    /// <summary>
    /// Saved login to the subscription web service.
    /// </summary>
    public class SubscriptionCredentials
    {
        /// <summary>Email the user logged in with.</summary>
        public string Email { get; set; } = string.Empty;

        /// <summary>Access token issued by the service.</summary>
        public string Token { get; set; } = string.Empty;

        /// <summary>When the token expires (UTC).</summary>
        public DateTime TokenExpiresAt { get; set; }

        /// <summary>Display name of the user.</summary>
        public string Username { get; set; } = string.Empty;

        /// <summary>Whether a token is set and has not expired.</summary>
        public bool IsTokenValid => !string.IsNullOrEmpty(Token) && TokenExpiresAt > DateTime.UtcNow;
    }
}
