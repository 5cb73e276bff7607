/*
 * Exposes subscription item observer operations as an application service whose only code is a
 * constructor that passes nine dependencies (repositories, a domain manager, a string-keyed
 * download-token cache, a staff service and an identity user repository) straight to its base
 * class.
 */
using System;
using Zaltavan.EC.Resources;
using Zaltavan.School.Staffs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Zaltavan.EC.Permissions;
using Zaltavan.EC.Subscriptions;
using System.Linq.Expressions;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Zaltavan.EC.Payments;
using System;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// Declares nothing but a constructor, so everything this class offers, including what the
    /// interface requires, comes from the inherited base or from the interface itself.
    /// </summary>
    public class SubscriptionItemObserversAppService : SubscriptionItemObserversAppServiceBase, ISubscriptionItemObserversAppService
    {
        /// <summary>
        /// Arguments are passed to the base positionally, in the order received, so adding or
        /// reordering a dependency means editing both this parameter list and the base call to keep
        /// them matched.
        /// </summary>
        public SubscriptionItemObserversAppService(
            ISubscriptionItemObserverRepository subscriptionItemObserverRepository,
            SubscriptionItemObserverManager subscriptionItemObserverManager,
            IDistributedCache<SubscriptionItemObserverDownloadTokenCacheItem, string> downloadTokenCache,
            IRepository<SubscriptionItem, Guid> subscriptionItemRepository,
            IRepository<SubscriptionPayment, Guid> subscriptionPaymentRepository,
            IRepository<Subscription, Guid> subscriptionRepository,
            IRepository<Resource, Guid> resourceRepository,
            IStaffsAppService staffsAppService,
            IRepository<IdentityUser, Guid> appUserRepository)
            : base(subscriptionItemObserverRepository,
                  subscriptionItemObserverManager,
                  downloadTokenCache,
                  subscriptionItemRepository,
                  subscriptionPaymentRepository,
                  subscriptionRepository,
                  resourceRepository,
                  staffsAppService,
                  appUserRepository)
        {
        }

    }
}
