/*
 * Names a subscription and an optional payment as the input to BatchCreateAsync.
 */
using System;

namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionItemBatchCreateDto
    {
        public Guid SubscriptionId { get; set; }

        public Guid? SubscriptionPaymentId { get; set; }
    }
}
