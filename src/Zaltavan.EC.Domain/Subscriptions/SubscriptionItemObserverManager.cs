/*
 * Creates and updates staff attendance records for subscription items through their repository.
 * CreateAsync builds a record with a generated id and inserts it. UpdateAsync loads by id, refuses
 * a stale concurrency stamp, overwrites every field and issues a fresh stamp before saving. A
 * client gets conflict detection only by sending back the stamp it last read.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Domain.Services;

namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionItemObserverManager : DomainService
    {
        protected ISubscriptionItemObserverRepository _subscriptionItemObserverRepository;

        public SubscriptionItemObserverManager(ISubscriptionItemObserverRepository subscriptionItemObserverRepository)
        {
            _subscriptionItemObserverRepository = subscriptionItemObserverRepository;
        }

        /// <summary>
        /// The id comes from the GUID generator, and optional arguments that are left out are
        /// stored as null.
        /// </summary>
        public virtual async Task<SubscriptionItemObserver> CreateAsync(
            Guid subscriptionItemId, Guid observerId, DateTime attendedDateTime, bool isPrincipal, bool isAssistant, Guid consumerId,
            bool commissionByPercentage, DateTime? startTime = null, DateTime? endTime = null, decimal? commission = null,
            Guid? subscriptionPaymentId = null, Guid? subscriptionId = null, Guid? resourceId = null, string? remark = null)
        {
            var subscriptionItemObserver = new SubscriptionItemObserver(
                GuidGenerator.Create(), subscriptionItemId, observerId, attendedDateTime, isPrincipal, isAssistant, consumerId,
                commissionByPercentage, startTime, endTime, commission, subscriptionPaymentId, subscriptionId, resourceId, remark);

            return await _subscriptionItemObserverRepository.InsertAsync(subscriptionItemObserver);
        }

        public virtual async Task<SubscriptionItemObserver> UpdateAsync(
            Guid id, Guid subscriptionItemId, Guid observerId, DateTime attendedDateTime, bool isPrincipal, bool isAssistant, Guid consumerId,
            bool commissionByPercentage, DateTime? startTime = null, DateTime? endTime = null, decimal? commission = null,
            Guid? subscriptionPaymentId = null, Guid? subscriptionId = null, Guid? resourceId = null, string? remark = null,
            string? concurrencyStamp = null)
        {
            // GetAsync throws when no record has this id, so an update never creates a record.
            var subscriptionItemObserver = await _subscriptionItemObserverRepository.GetAsync(id);
            // A null stamp skips the check entirely. Any other value must equal the stored stamp,
            // or the update stops before any field is changed.
            if (concurrencyStamp != null && concurrencyStamp != subscriptionItemObserver.ConcurrencyStamp)
            {
                throw new UserFriendlyException("The record has been changed by someone else since you read it.");
            }

            // All fields are replaced, so an omitted optional argument clears its stored value.
            // Example: updating without commission sets Commission to null.
            subscriptionItemObserver.SubscriptionItemId = subscriptionItemId;
            subscriptionItemObserver.ObserverId = observerId;
            subscriptionItemObserver.AttendedDateTime = attendedDateTime;
            subscriptionItemObserver.IsPrincipal = isPrincipal;
            subscriptionItemObserver.IsAssistant = isAssistant;
            subscriptionItemObserver.ConsumerId = consumerId;
            subscriptionItemObserver.CommissionByPercentage = commissionByPercentage;
            subscriptionItemObserver.StartTime = startTime;
            subscriptionItemObserver.EndTime = endTime;
            subscriptionItemObserver.Commission = commission;
            subscriptionItemObserver.SubscriptionPaymentId = subscriptionPaymentId;
            subscriptionItemObserver.SubscriptionId = subscriptionId;
            subscriptionItemObserver.ResourceId = resourceId;
            subscriptionItemObserver.Remark = remark;
            // The fresh stamp makes any copy read before this write fail the check on its next
            // update.
            subscriptionItemObserver.ConcurrencyStamp = Guid.NewGuid().ToString("N");

            return await _subscriptionItemObserverRepository.UpdateAsync(subscriptionItemObserver);
        }
    }
}
