/*
 * Input for editing an observer record. It mirrors the stored fields of
 * SubscriptionItemObserverDto but leaves out the audit fields, AttendedDate, AttendedTime and the
 * navigation objects. It carries back the ConcurrencyStamp read earlier for ABP's optimistic
 * concurrency check.
 */
using System;

namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionItemObserverUpdateDto
    {
        public Guid SubscriptionItemId { get; set; }

        public Guid ObserverId { get; set; }

        public DateTime AttendedDateTime { get; set; }

        public bool IsPrincipal { get; set; }

        public bool IsAssistant { get; set; }

        public Guid ConsumerId { get; set; }

        public bool CommissionByPercentage { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public decimal? Commission { get; set; }

        public Guid? SubscriptionPaymentId { get; set; }

        public Guid? SubscriptionId { get; set; }

        public Guid? ResourceId { get; set; }

        public string? Remark { get; set; }

        public string? ConcurrencyStamp { get; set; }
    }
}
