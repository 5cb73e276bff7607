/*
 * Input for undoing a consume: the item id, a remark, and whether to send an SMS.
 */
using System;

namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionItemUndoConsumeDto
    {
        public Guid SubscriptionItemId { get; set; }

        public string? Remark { get; set; }

        public bool IsSendSms { get; set; }
    }
}
