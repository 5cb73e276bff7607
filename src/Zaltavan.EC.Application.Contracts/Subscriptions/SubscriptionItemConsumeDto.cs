/*
 * Input for consuming one subscription item; the bulk consume input derives from it. It sets the
 * new state and mode, place, times, prices, whether to send an SMS, and the attending observers.
 * Observers starts as an empty list, so it is null only if a caller assigns null.
 */
using System;
using System.Collections.Generic;

namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionItemConsumeDto
    {
        public SubscriptionItemStatus State { get; set; }

        public SubscriptionConsumingMode ConsumingMode { get; set; }

        public string? Location { get; set; }

        public string? Description { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public DateTime? ConsumedDateTime { get; set; }

        public decimal? OriginalPrice { get; set; }

        public decimal? Price { get; set; }

        public bool IsSendSms { get; set; }

        public List<SubscriptionItemConsumeObserverDto> Observers { get; set; } = new List<SubscriptionItemConsumeObserverDto>();
    }
}
