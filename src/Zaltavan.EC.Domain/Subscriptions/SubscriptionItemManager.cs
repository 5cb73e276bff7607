/*
 * Creates, updates and consumes subscription items, and tells whether a payment has already
 * produced items for a subscription. UpdateAsync rejects a stale concurrency stamp and issues a
 * new one. ConsumeAsync moves an item into or out of Consumed. It derives the consumption time,
 * span and amount from the arguments and the stored values, and keeps stored texts and prices
 * where null is passed. Every write goes through the item repository.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionItemManager : DomainService
    {
        protected ISubscriptionItemRepository _subscriptionItemRepository;

        public SubscriptionItemManager(ISubscriptionItemRepository subscriptionItemRepository)
        {
            _subscriptionItemRepository = subscriptionItemRepository;
        }

        /// <summary>
        /// location, description and group go into the constructor's remark1, remark2 and remark3
        /// positions.
        /// </summary>
        public virtual async Task<SubscriptionItem> CreateAsync(
            Guid subscriptionId, Guid? subscriptionPaymentId, Guid? resourceId, Guid? resourceCategoryId, Guid? resourceTypeId, Guid consumerId,
            SubscriptionItemStatus state, SubscriptionConsumingMode consumingMode, long remindTimeSpan, bool isAllDayEvent, bool editable,
            bool startEditable, bool durationEditable, bool resourceEditable, bool refundable, SubscriptionItemType subscriptionItemType, string name,
            DateTime? plannedDateTime, DateTime? consumedDateTime, DateTime? startTime, DateTime? endTime, string? location, string? description,
            string? group, decimal? originalPrice, decimal? price, string? title, string? url, string? startTimeStr, string? endTimeStr,
            string? classNames, DateTime? belongDate, DateTime? negativeBelongDate, decimal? initialPrice, decimal? amount, decimal? refundAmount,
            decimal? consumedAmount, DateTime? validDate)
        {
            // The id comes from the framework's GUID generator, not from the caller.
            var subscriptionItem = new SubscriptionItem(
                GuidGenerator.Create(), subscriptionId, subscriptionPaymentId, resourceId, resourceCategoryId, resourceTypeId, consumerId, state,
                consumingMode, remindTimeSpan, isAllDayEvent, editable, startEditable, durationEditable, resourceEditable, refundable,
                subscriptionItemType, name, plannedDateTime, consumedDateTime, startTime, endTime, location, description, group, originalPrice,
                price, title, url, startTimeStr, endTimeStr, classNames, belongDate, negativeBelongDate, initialPrice, amount, refundAmount,
                consumedAmount, validDate);

            return await _subscriptionItemRepository.InsertAsync(subscriptionItem);
        }

        public virtual async Task<SubscriptionItem> UpdateAsync(
            Guid id, Guid subscriptionId, Guid? subscriptionPaymentId, Guid? resourceId, Guid? resourceCategoryId, Guid? resourceTypeId,
            Guid consumerId, SubscriptionItemStatus state, SubscriptionConsumingMode consumingMode, long remindTimeSpan, bool isAllDayEvent,
            bool editable, bool startEditable, bool durationEditable, bool resourceEditable, bool refundable, SubscriptionItemType subscriptionItemType,
            string name, DateTime? plannedDateTime, DateTime? consumedDateTime, DateTime? startTime, DateTime? endTime, string? location,
            string? description, string? group, decimal? originalPrice, decimal? price, string? title, string? url, string? startTimeStr,
            string? endTimeStr, string? classNames, DateTime? belongDate, DateTime? negativeBelongDate, decimal? initialPrice, decimal? amount,
            decimal? refundAmount, decimal? consumedAmount, DateTime? validDate, string? concurrencyStamp = null)
        {
            // GetAsync throws when no item has this id.
            var item = await _subscriptionItemRepository.GetAsync(id);
            // A null stamp skips the check, so a caller that sends none overwrites whatever is
            // stored. A stamp that differs from the stored one means the row was saved after it
            // was read, and the update is refused before any field changes.
            if (concurrencyStamp != null && concurrencyStamp != item.ConcurrencyStamp)
            {
                throw new UserFriendlyException("The record has been changed by someone else since you read it.");
            }

            item.SubscriptionId = subscriptionId;
            item.SubscriptionPaymentId = subscriptionPaymentId;
            item.ResourceId = resourceId;
            item.ResourceCategoryId = resourceCategoryId;
            item.ResourceTypeId = resourceTypeId;
            item.ConsumerId = consumerId;
            item.State = state;
            item.ConsumingMode = consumingMode;
            item.RemindTimeSpan = remindTimeSpan;
            item.IsAllDayEvent = isAllDayEvent;
            item.Editable = editable;
            item.StartEditable = startEditable;
            item.DurationEditable = durationEditable;
            item.ResourceEditable = resourceEditable;
            item.Refundable = refundable;
            item.SubscriptionItemType = subscriptionItemType;
            item.Name = name;
            item.PlannedDateTime = plannedDateTime;
            item.ConsumedDateTime = consumedDateTime;
            item.StartTime = startTime;
            item.EndTime = endTime;
            item.Location = location;
            item.Description = description;
            item.Group = group;
            item.OriginalPrice = originalPrice;
            item.Price = price;
            item.Title = title;
            item.Url = url;
            item.StartTimeStr = startTimeStr;
            item.EndTimeStr = endTimeStr;
            item.ClassNames = classNames;
            item.BelongDate = belongDate;
            item.NegativeBelongDate = negativeBelongDate;
            item.InitialPrice = initialPrice;
            item.Amount = amount;
            item.RefundAmount = refundAmount;
            item.ConsumedAmount = consumedAmount;
            item.ValidDate = validDate;
            // A new 32-character hex stamp marks this write, so a client still holding the old
            // stamp is refused on its next update.
            item.ConcurrencyStamp = Guid.NewGuid().ToString("N");

            return await _subscriptionItemRepository.UpdateAsync(item);
        }

        /// <summary>
        /// Sets the item's state. Consumed: the times default to the item's own (or the consumed time), the consumed amount is the
        /// amount (the price for an item standing in for another day), and the item is no longer refundable. Leaving Consumed clears
        /// the consumption. Refunded, voided and canceled items cannot be consumed. The remaining count of a session subscription
        /// follows the consumed and undone events (SubscriptionRemainingCountUpdater).
        /// </summary>
        public virtual async Task<SubscriptionItem> ConsumeAsync(
            Guid id, SubscriptionItemStatus state, SubscriptionConsumingMode consumingMode, bool isAllDayEvent, string? location,
            string? description, DateTime? startTime, DateTime? endTime, DateTime? consumedDateTime, decimal? originalPrice, decimal? price)
        {
            var item = await _subscriptionItemRepository.GetAsync(id);
            var consuming = state == SubscriptionItemStatus.Consumed;

            // The refusal applies only when consuming. Moving a refunded, voided or canceled item
            // to any other state is still allowed.
            if (consuming && (item.State == SubscriptionItemStatus.Refunded || item.State == SubscriptionItemStatus.Voided || item.State == SubscriptionItemStatus.Canceled))
            {
                throw new UserFriendlyException($"The subscription item {item.Name} is {item.State} and cannot be consumed.");
            }

            // State, mode and the all-day flag are always replaced. Texts and prices keep their
            // stored value when null is passed, so null cannot clear them here.
            item.State = state;
            item.ConsumingMode = consumingMode;
            item.IsAllDayEvent = isAllDayEvent;
            item.Location = location ?? item.Location;
            item.Description = description ?? item.Description;
            item.OriginalPrice = originalPrice ?? item.OriginalPrice;
            item.Price = price ?? item.Price;

            if (consuming)
            {
                // Without an explicit time, the consumption is stamped with the clock's current
                // time converted to UTC.
                item.ConsumedDateTime = consumedDateTime ?? Clock.Now.ToUniversalTime();
                // The start falls back in order to the given start, the stored start, then the
                // consumption time. Example: consumed at 10:00 with no start given and none stored
                // gives StartTime 10:00, and EndTime 10:00 when no end exists either.
                item.StartTime = startTime ?? item.StartTime ?? item.ConsumedDateTime;
                item.EndTime = endTime ?? item.EndTime ?? item.StartTime;
                // This reads the Price assigned above, so a price passed in this same call is the
                // one booked. Example: Amount 120 and Price 90 book 90 when NegativeBelongDate is
                // set, and 120 when it is not.
                item.ConsumedAmount = item.NegativeBelongDate != null ? item.Price : item.Amount;
                item.Refundable = false;
            }
            else
            {
                // Any non-consuming call keeps the times unless new ones are given, and erases the
                // consumption time and amount. Refundable is left as it is.
                item.StartTime = startTime ?? item.StartTime;
                item.EndTime = endTime ?? item.EndTime;
                item.ConsumedDateTime = null;
                item.ConsumedAmount = null;
            }

            return await _subscriptionItemRepository.UpdateAsync(item);
        }

        public virtual async Task<bool> IsExistingAsync(Guid subscriptionId, Guid subscriptionPaymentId)
        {
            // Answered by one existence query. An item with a null SubscriptionPaymentId never
            // matches.
            return await _subscriptionItemRepository.AnyAsync(x => x.SubscriptionId == subscriptionId && x.SubscriptionPaymentId == subscriptionPaymentId);
        }
    }
}
