using System;

namespace Licensing.Models
{
    /// <summary>
    /// Result of a login or subscription check.
    /// </summary>
    public class SubscriptionStatus
    {
        /// <summary>Whether the subscription is active.</summary>
        public bool IsActive { get; set; }

        /// <summary>Subscription status as reported by the service, or a local state such as "offline".</summary>
        public string Status { get; set; } = string.Empty;

        /// <summary>Error message, if any.</summary>
        public string? ErrorMessage { get; set; }

        /// <summary>Whether the result came from the service rather than a local fallback.</summary>
        public bool IsOnlineResult { get; set; }

        /// <summary>End of the current billing period (UTC).</summary>
        public DateTime? CurrentPeriodEnd { get; set; }

        /// <summary>Days left in the current period.</summary>
        public int? DaysRemaining { get; set; }

        /// <summary>Whether the subscription ends at the end of the current period.</summary>
        public bool CancelAtPeriodEnd { get; set; }
    }
}
