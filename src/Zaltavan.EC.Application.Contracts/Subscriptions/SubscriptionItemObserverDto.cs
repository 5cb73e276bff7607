/*
 * Output for one observer attached to a subscription item, with ABP's full audit fields. It covers
 * attendance time, principal and assistant flags, commission settings, and the related consumer,
 * payment, subscription and resource. Each related id has a matching nullable navigation object:
 * StaffDto for the observer, IdentityUserDto for the consumer, plus payment, subscription and
 * resource DTOs.
 */
using System;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Identity;
using Zaltavan.EC.Payments;
using Zaltavan.EC.Resources;
using Zaltavan.School.Staffs;

namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionItemObserverDto : FullAuditedEntityDto<Guid>
    {
        public Guid SubscriptionItemId { get; set; }

        /// <summary>
        /// ObserverId and ConsumerId are non-nullable, unlike SubscriptionPaymentId, SubscriptionId
        /// and ResourceId.
        /// </summary>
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

        /// <summary>
        /// This stamp pairs with the ConcurrencyStamp on SubscriptionItemObserverUpdateDto for
        /// ABP's optimistic concurrency check.
        /// </summary>
        public string? ConcurrencyStamp { get; set; }

        /// <summary>Local date of AttendedDateTime (filled by the application service).</summary>
        public DateOnly AttendedDate { get; set; }

        /// <summary>Local hour and minute of AttendedDateTime (filled by the application service).</summary>
        public TimeOnly AttendedTime { get; set; }

        /// <summary>
        /// Observer is a StaffDto from Zaltavan.School.Staffs, not an identity user like Consumer.
        /// </summary>
        public StaffDto? Observer { get; set; }

        public IdentityUserDto? Consumer { get; set; }

        public SubscriptionPaymentDto? SubscriptionPayment { get; set; }

        public SubscriptionDto? Subscription { get; set; }

        public ResourceDto? Resource { get; set; }
    }
}
