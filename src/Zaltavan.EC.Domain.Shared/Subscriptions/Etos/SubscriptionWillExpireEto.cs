using System;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// Published by the daily check for a subscription that ends in SubscriptionRemainingDays days.
    /// </summary>
    [Serializable]
    public class SubscriptionWillExpireEto
    {
        public Guid? TenantId { get; set; }

        public Guid? StudentId { get; set; }

        public Guid UserId { get; set; }

        public string? StudentName { get; set; }

        public string? StudentNumber { get; set; }

        public string? UserName { get; set; }

        public string? ResourceName { get; set; }

        public int SubscriptionRemainingDays { get; set; }
    }
}
