using System;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// A staff member who attended a consumed item. ObserverRole containing "principal" or "assistant" and
    /// CommissionMode containing "commissionbypercentage" (any case) set the observer's flags.
    /// </summary>
    public class SubscriptionItemConsumeObserverDto
    {
        public Guid? ObserverId { get; set; }

        public string? ObserverRole { get; set; }

        public string? CommissionMode { get; set; }

        public decimal? Commission { get; set; }
    }
}
