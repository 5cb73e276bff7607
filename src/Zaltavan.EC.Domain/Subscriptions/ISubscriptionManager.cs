/*
 * Declares subscription operations: checking for an existing subscription, ending one, finding the
 * required resource types a user lacks, recording a state change, updating a subscription's
 * period, resource and counts, and pricing an upgrade. The end operation receives the current UTC
 * time from its caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zaltavan.EC.Payments;
using Zaltavan.EC.Resources;

namespace Zaltavan.EC.Subscriptions
{
    public interface ISubscriptionManager
    {
        Task<bool> IsExistingSubscriptionAsync(Guid? tenantId, Guid resourceId, Guid appUserId);

        Task<EndSubscriptionResult> EndSubscriptionAsync(Subscription subscription, Resource resource, DateTime utcNow);

        Task<List<ResourceType>> GetUserNotSubscribedResourceTypesAsync(Guid? tenantId, Guid appUserId);

        Task<SubscriptionChange> CreateSubscriptionChangeAsync(Guid? tenantId, Guid subscriptionId, SubscriptionStatus state,
            SubscriptionChangeReason changeReason, Guid? creatorId, string? remark = null);

        Task UpdateSubscriptionAsync(Guid? tenantId, Guid subscriptionId, bool isActive, bool? isInTrialPeriod, PaymentPeriodType paymentPeriodType,
            Guid resourceId, ResourcePaymentType resourcePaymentType, DateTime? resourceBeginDateUtc, DateTime? resourceEndDateUtc,
            Guid? operatorUserId, double dayCount, int subscriptionCount);

        /// <summary>
        /// Subscription.CalculateRemainingDayCount yields such a day count, which is negative once
        /// the subscription has ended.
        /// </summary>
        Task<decimal> GetUpgradePriceAsync(Resource currentResource, Resource targetResource, int remainingDayCount);
    }
}
