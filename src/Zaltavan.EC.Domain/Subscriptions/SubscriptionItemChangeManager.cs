/*
 * Creates and rewrites subscription item change records through their repository. CreateAsync
 * takes a fresh id from the framework's GUID generator before inserting. UpdateAsync loads a
 * record by id and overwrites all of its fields.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Services;

namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionItemChangeManager : DomainService
    {
        protected ISubscriptionItemChangeRepository _subscriptionItemChangeRepository;

        public SubscriptionItemChangeManager(ISubscriptionItemChangeRepository subscriptionItemChangeRepository)
        {
            _subscriptionItemChangeRepository = subscriptionItemChangeRepository;
        }

        /// <summary>
        /// Optional arguments that are left out are stored as null.
        /// </summary>
        public virtual async Task<SubscriptionItemChange> CreateAsync(
            Guid subscriptionItemId, DateTime changedTime, SubscriptionItemStatus state, SubscriptionItemChangeReason changeReason,
            DateTime? plannedTime = null, DateTime? replannedTime = null, string? remark = null)
        {
            var subscriptionItemChange = new SubscriptionItemChange(
                GuidGenerator.Create(), subscriptionItemId, changedTime, state, changeReason, plannedTime, replannedTime, remark);

            return await _subscriptionItemChangeRepository.InsertAsync(subscriptionItemChange);
        }

        public virtual async Task<SubscriptionItemChange> UpdateAsync(
            Guid id, Guid subscriptionItemId, DateTime changedTime, SubscriptionItemStatus state, SubscriptionItemChangeReason changeReason,
            DateTime? plannedTime = null, DateTime? replannedTime = null, string? remark = null)
        {
            // GetAsync throws when no record has this id, so an update never creates a record.
            var subscriptionItemChange = await _subscriptionItemChangeRepository.GetAsync(id);

            // Every field is overwritten, including with null. An omitted plannedTime,
            // replannedTime or remark clears the stored value instead of keeping it.
            subscriptionItemChange.SubscriptionItemId = subscriptionItemId;
            subscriptionItemChange.ChangedTime = changedTime;
            subscriptionItemChange.State = state;
            subscriptionItemChange.ChangeReason = changeReason;
            subscriptionItemChange.PlannedTime = plannedTime;
            subscriptionItemChange.ReplannedTime = replannedTime;
            subscriptionItemChange.Remark = remark;

            return await _subscriptionItemChangeRepository.UpdateAsync(subscriptionItemChange);
        }
    }
}
