/*
 * Input for recording one subscription change. If the caller never sets State or ChangeReason,
 * they keep the defaults Subscribed and Subscribe.
 */
using System;

namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionChangeCreateDto
    {
        public DateTime ChangedTime { get; set; }

        public string? Remark { get; set; }

        public SubscriptionStatus State { get; set; } = SubscriptionStatus.Subscribed;

        public SubscriptionChangeReason ChangeReason { get; set; } = SubscriptionChangeReason.Subscribe;

        public Guid SubscriptionId { get; set; }
    }
}
