/*
 * Output for one subscription item, with ABP's full audit fields. It holds the ids of its
 * subscription, payment, resource, category, type and consumer, plus its timing, display strings,
 * editability flags, prices and amounts. Creator and Modifier carry IdentityUserDto objects
 * alongside the audit user ids.
 */
using System;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Identity;

namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionItemDto : FullAuditedEntityDto<Guid>
    {
        public Guid SubscriptionId { get; set; }

        public Guid? SubscriptionPaymentId { get; set; }

        public Guid? ResourceId { get; set; }

        public Guid? ResourceCategoryId { get; set; }

        public Guid? ResourceTypeId { get; set; }

        /// <summary>
        /// ConsumerId and SubscriptionId are non-nullable, unlike the payment, resource, category
        /// and type ids.
        /// </summary>
        public Guid ConsumerId { get; set; }

        public SubscriptionItemStatus State { get; set; }

        public SubscriptionConsumingMode ConsumingMode { get; set; }

        /// <summary>
        /// RemindTimeSpan is a non-nullable long, not a TimeSpan. It therefore reads 0 when never
        /// set.
        /// </summary>
        public long RemindTimeSpan { get; set; }

        public bool IsAllDayEvent { get; set; }

        public bool Editable { get; set; }

        public bool StartEditable { get; set; }

        public bool DurationEditable { get; set; }

        public bool ResourceEditable { get; set; }

        public bool Refundable { get; set; }

        public SubscriptionItemType SubscriptionItemType { get; set; }

        /// <summary>
        /// Name is the only string here declared non-nullable. The null! initializer satisfies the
        /// compiler until a value is mapped in.
        /// </summary>
        public string Name { get; set; } = null!;

        public DateTime? PlannedDateTime { get; set; }

        public DateTime? ConsumedDateTime { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public string? Location { get; set; }

        public string? Description { get; set; }

        public string? Group { get; set; }

        public decimal? OriginalPrice { get; set; }

        public decimal? Price { get; set; }

        public string? Title { get; set; }

        public string? Url { get; set; }

        public string? StartTimeStr { get; set; }

        public string? EndTimeStr { get; set; }

        public string? ClassNames { get; set; }

        /// <summary>
        /// BelongDate and NegativeBelongDate are nullable.
        /// SubscriptionItemWithNavigationPropertiesDto repeats both as separate members.
        /// </summary>
        public DateTime? BelongDate { get; set; }

        public DateTime? NegativeBelongDate { get; set; }

        public decimal? InitialPrice { get; set; }

        public decimal? Amount { get; set; }

        public decimal? RefundAmount { get; set; }

        public decimal? ConsumedAmount { get; set; }

        public DateTime? ValidDate { get; set; }

        /// <summary>
        /// ConcurrencyStamp is ABP's optimistic concurrency token. It is returned so a later update
        /// can present the stamp it read.
        /// </summary>
        public string? ConcurrencyStamp { get; set; }

        public IdentityUserDto? Creator { get; set; }

        public IdentityUserDto? Modifier { get; set; }
    }
}
