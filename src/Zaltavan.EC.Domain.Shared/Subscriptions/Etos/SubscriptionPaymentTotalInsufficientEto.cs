using System;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// Published by the daily check for an active subscription (of a resource that checks payment totals) whose paid total
    /// is below its amount.
    /// </summary>
    [Serializable]
    public class SubscriptionPaymentTotalInsufficientEto
    {
        public Guid? TenantId { get; set; }

        public Guid? StudentId { get; set; }

        public Guid UserId { get; set; }

        public string? StudentName { get; set; }

        public string? StudentNumber { get; set; }

        public string? UserName { get; set; }

        public string? ResourceName { get; set; }

        public Guid SubscriptionId { get; set; }

        public decimal Amount { get; set; }

        public decimal TotalPaymentAmount { get; set; }

        public bool IsSendSms { get; set; }
    }
}
