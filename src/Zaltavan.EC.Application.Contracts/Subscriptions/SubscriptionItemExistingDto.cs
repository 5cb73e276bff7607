/*
 * Has the same shape as the batch create input. IsExistingAsync answers it with a bool.
 */
using System;

namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionItemExistingDto
    {
        public Guid SubscriptionId { get; set; }

        public Guid? SubscriptionPaymentId { get; set; }
    }
}
