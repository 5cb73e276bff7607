/*
 * Event data for an applied subscription extension: the ids involved, the subscriber and contact
 * phone numbers, the new dates or counts, and the amount paid.
 */
using System;
using System.Collections.Generic;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// Published when an Extend subscription payment (a negative CostAmount is a rollback) has been applied.
    /// </summary>
    [Serializable]
    public class SubscriptionExtendedEto
    {
        /// <summary>
        /// In ABP, a null TenantId means the event belongs to the host, not to a tenant.
        /// </summary>
        public Guid? TenantId { get; set; }

        public Guid SubscriptionId { get; set; }

        public Guid ResourceId { get; set; }

        public SubscriptionType SubscriptionType { get; set; }

        public Guid SubscriberId { get; set; }

        public string? SubscriberFullName { get; set; }

        public string? SubscriberPhoneNumber { get; set; }

        /// <summary>
        /// Starts as an empty list, so a handler can loop over it even when no contacts were added.
        /// </summary>
        public List<string> ContactPeoplePhoneNumbers { get; set; } = new();

        public string? ResourceName { get; set; }

        public DateTime? BeginDate { get; set; }

        public DateTime? EndDate { get; set; }

        public int? Count { get; set; }

        public int? RemainingCount { get; set; }

        /// <summary>
        /// AddedCount is kept apart from Count and RemainingCount, so a handler can report both the
        /// change and the resulting totals.
        /// </summary>
        public int? AddedCount { get; set; }

        public string? MeasureUnitName { get; set; }

        public decimal CostAmount { get; set; }

        public DateTime? PaidTime { get; set; }

        public Guid? CreatorUserId { get; set; }

        public bool IsSendSms { get; set; }
    }
}
