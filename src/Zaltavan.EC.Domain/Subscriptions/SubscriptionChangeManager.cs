/*
 * Finds a subscription's newest state record in the change repository, inside the given tenant.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Domain.Services;

namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionChangeManager : DomainService, ISubscriptionChangeManager
    {
        protected ISubscriptionChangeRepository _subscriptionChangeRepository;

        public SubscriptionChangeManager(ISubscriptionChangeRepository subscriptionChangeRepository)
        {
            _subscriptionChangeRepository = subscriptionChangeRepository;
        }

        /// <summary>The subscription's most recent change (by changed time, then creation time), or null.</summary>
        public virtual async Task<SubscriptionChange?> GetLatestSubscriptionChangeAsync(Guid? tenantId, Guid subscriptionId)
        {
            // Switches the ambient tenant so the repository's multi-tenant filter reads that
            // tenant's rows. The switch is undone when the using block ends, including on
            // exceptions.
            using (CurrentTenant.Change(tenantId))
            {
                // When two changes share a ChangedTime, the one created later comes first. With no
                // rows for the subscription, FirstOrDefaultAsync yields null.
                var query = (await _subscriptionChangeRepository.GetQueryableAsync())
                    .Where(x => x.SubscriptionId == subscriptionId)
                    .OrderByDescending(x => x.ChangedTime).ThenByDescending(x => x.CreationTime);
                return await AsyncExecuter.FirstOrDefaultAsync(query);
            }
        }
    }
}
